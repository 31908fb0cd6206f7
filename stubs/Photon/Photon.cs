// Stand-in for the network library (Photon PUN): one client, the room it is in, and the events it sends and receives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code { get; set; }

        public object CustomData { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability;

        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class Room
    {
        public int PlayerCount { get; set; }
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        /// <summary>Hands the client an event that arrived from another player.</summary>
        public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        /// <summary>The events sent while in a room, oldest first.</summary>
        public static readonly List<(byte Code, object Content, ReceiverGroup Receivers)> SentEvents = new List<(byte, object, ReceiverGroup)>();

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        /// <summary>The room joined, or null outside one.</summary>
        public static Room CurrentRoom { get; set; }

        public static bool InRoom => CurrentRoom != null;

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom)
            {
                return false;
            }

            var receivers = raiseEventOptions?.Receivers ?? ReceiverGroup.Others;
            SentEvents.Add((eventCode, eventContent, receivers));
            Console.WriteLine($"RaiseEvent {eventCode} to {receivers}: {Describe(eventContent)}");
            return true;
        }

        private static string Describe(object content) => content is IEnumerable items && !(content is string)
            ? "[" + string.Join(", ", items.Cast<object>().Select(i => Convert.ToString(i, System.Globalization.CultureInfo.InvariantCulture))) + "]"
            : Convert.ToString(content, System.Globalization.CultureInfo.InvariantCulture);
    }
}
