using System.Reflection;
using Led.Droid.View.ConfigurationList;
using MvvmCross.Binding.Bindings.Target;

namespace Led.Droid.Bindings
{
    /// <summary>
    /// SwipeRevealLayout.LayoutIsOpen. The layout raises no change event, so the binding only sets the
    /// row open or closed.
    /// </summary>
    public class SwipeRevealIsOpenBinding : MvxPropertyInfoTargetBinding<SwipeRevealLayout>
    {
        public SwipeRevealIsOpenBinding(object target, PropertyInfo targetPropertyInfo)
            : base(target, targetPropertyInfo)
        {
        }
    }
}
