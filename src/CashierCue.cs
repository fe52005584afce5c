/*
 * The cashier's voice and gesture cues, sent by the host to every client as a byte; a client
 * accepts only the values 1 to 3.
 */
namespace ZabkowySklep
{
    internal enum CashierCue : byte
    {
        Welcome = 1,
        Idle,
        Purchase
    }
}
