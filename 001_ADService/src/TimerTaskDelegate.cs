/*
 * Parameterless callback that TimerTask invokes once per matching hour.
 */
namespace ADService
{
    public delegate void TimerTaskDelegate();
}
