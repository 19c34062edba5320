/*
 * Task-returning timer callback; within Led.Common.Helper this name hides
 * System.Threading.TimerCallback.
 */
using System.Threading.Tasks;

namespace Led.Common.Helper
{
    public delegate Task TimerCallback(object state);
}
