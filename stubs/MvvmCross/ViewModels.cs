// Stand-in for MvvmCross (view models): property-change notification, the view-model contracts and
// lifecycle, bundles, interactions and presentation hints.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MvvmCross.Base;

namespace MvvmCross.Base
{
    public class MvxValueEventArgs<T> : EventArgs
    {
        public MvxValueEventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}

namespace MvvmCross.Binding.INPC
{
    /// <summary>
    /// Only here so that the namespace the core imports exists.
    /// </summary>
    public static class MvxInpcNamespacePlaceholder
    {
    }
}

namespace MvvmCross.ViewModels
{
    public interface IMvxBundle
    {
        IDictionary<string, string> Data { get; }
    }

    public class MvxBundle : IMvxBundle
    {
        public MvxBundle(IDictionary<string, string> data = null)
        {
            Data = data ?? new Dictionary<string, string>();
        }

        public IDictionary<string, string> Data { get; }
    }

    /// <summary>
    /// Raises PropertyChanged synchronously on the calling thread; the returned tasks are complete.
    /// </summary>
    public abstract class MvxNotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public Task RaisePropertyChanged<T>(Expression<Func<T>> property)
        {
            return RaisePropertyChanged(((MemberExpression)property.Body).Member.Name);
        }

        public Task RaisePropertyChanged([CallerMemberName] string whichProperty = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(whichProperty));
            return Task.CompletedTask;
        }

        public Task RaiseAllPropertiesChanged()
        {
            return RaisePropertyChanged(string.Empty);
        }

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }
    }

    /// <summary>
    /// The lifecycle is driven by the navigation service (Start, Prepare, Initialize) and by the
    /// presenter (the View* calls).
    /// </summary>
    public interface IMvxViewModel
    {
        void ViewCreated();
        void ViewAppearing();
        void ViewAppeared();
        void ViewDisappearing();
        void ViewDisappeared();
        void ViewDestroy(bool viewFinishing = true);
        void Start();
        void Prepare();
        Task Initialize();
        void SaveState(IMvxBundle state);
        void ReloadState(IMvxBundle state);
    }

    public interface IMvxViewModel<TParameter> : IMvxViewModel
    {
        void Prepare(TParameter parameter);
    }

    public interface IMvxViewModelResult<TResult> : IMvxViewModel
    {
        TaskCompletionSource<object> CloseCompletionSource { get; set; }
    }

    public interface IMvxViewModel<TParameter, TResult> : IMvxViewModel<TParameter>, IMvxViewModelResult<TResult>
    {
    }

    public abstract class MvxViewModel : MvxNotifyPropertyChanged, IMvxViewModel
    {
        public virtual void ViewCreated() { }
        public virtual void ViewAppearing() { }
        public virtual void ViewAppeared() { }
        public virtual void ViewDisappearing() { }
        public virtual void ViewDisappeared() { }
        public virtual void ViewDestroy(bool viewFinishing = true) { }
        public virtual void Start() { }
        public virtual void Prepare() { }
        public virtual Task Initialize() => Task.CompletedTask;

        public void SaveState(IMvxBundle state) => SaveStateToBundle(state);
        public void ReloadState(IMvxBundle state) => ReloadFromBundle(state);

        protected virtual void SaveStateToBundle(IMvxBundle bundle) { }
        protected virtual void ReloadFromBundle(IMvxBundle state) { }
    }

    public interface IMvxInteraction<T>
    {
        event EventHandler<MvxValueEventArgs<T>> Requested;
    }

    public class MvxInteraction<T> : IMvxInteraction<T>
    {
        public event EventHandler<MvxValueEventArgs<T>> Requested;

        public void Raise(T request)
        {
            Requested?.Invoke(this, new MvxValueEventArgs<T>(request));
        }
    }

    public abstract class MvxPresentationHint
    {
        protected MvxPresentationHint()
        {
        }
    }
}
