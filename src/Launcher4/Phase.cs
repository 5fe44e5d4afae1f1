/*
 * Names each stage a launcher run can report, idle through cancelled.
 */
namespace PelnoVio.Launcher4
{
    public enum Phase { Idle, Checking, Downloading, Verifying, Ready, Error, Cancelled }
}
