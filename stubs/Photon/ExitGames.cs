// Stand-in for ExitGames.Client.Photon's EventData and SendOptions (the event payload and send settings).
namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable;
    }
}
