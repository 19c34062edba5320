/*
 * Defines MvvmCross presentation hints that each carry a target view-model Type. A presenter can
 * use them to pop back to that view model, pop to the root of it, or replace the current view with
 * it. Each hint has two forms: one takes the Type in its constructor, and a generic subclass
 * supplies typeof(TViewModel) itself. So new PopToPresentationHint<X>() carries the same Type as
 * new PopToPresentationHint(typeof(X)).
 */
using MvvmCross.ViewModels;
using System;

namespace Led.Common.PresentationHints
{
    public class PopToPresentationHint : MvxPresentationHint
    {
        public Type ViewModelType { get; set; }

        public PopToPresentationHint(Type viewModelType) : base()
        {
            ViewModelType = viewModelType;
        }
    }

    public class PopToPresentationHint<TViewModel> : PopToPresentationHint
    {
        public PopToPresentationHint() : base(typeof(TViewModel)) { }
    }


    public class PopToRootPresentationHint : MvxPresentationHint
    {
        public Type ViewModelType { get; set; }

        public PopToRootPresentationHint(Type viewModelType) : base()
        {
            ViewModelType = viewModelType;
        }
    }

    public class PopToRootPresentationHint<TViewModel> : PopToRootPresentationHint
    {
        public PopToRootPresentationHint() : base(typeof(TViewModel)) { }
    }

    public class ReplacePresentationHint : MvxPresentationHint
    {
        public Type ViewModelType { get; set; }

        public ReplacePresentationHint(Type viewModelType) : base()
        {
            ViewModelType = viewModelType;
        }
    }

    public class ReplacePresentationHint<TViewModel> : ReplacePresentationHint
    {
        public ReplacePresentationHint() : base(typeof(TViewModel)) { }
    }

}
