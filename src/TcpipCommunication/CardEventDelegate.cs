/*
 * Declares a callback that receives a card status as an integer.
 */
namespace TcpipCommunication
{
    public delegate void CardEventDelegate(int cardStatus);
}
