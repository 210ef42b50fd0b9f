// Stand-in for Photon PUN, Realtime and Voice: this process stands for every client of the room.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
  public class Hashtable : Dictionary<object, object> { }

  public struct SendOptions { public static SendOptions SendReliable; }

  public class EventData { public byte Code; public object CustomData; }
}

namespace Photon.Realtime
{
  public class Player
  {
    public readonly string NickName;
    public readonly int ActorNumber;
    public Player(string nickName, int actorNumber) { NickName = nickName; ActorNumber = actorNumber; }
    public string UserId => "user-" + ActorNumber;
  }

  public class Room
  {
    public readonly Hashtable CustomProperties = new();

    public bool SetCustomProperties(Hashtable properties)
    {
      foreach (var property in properties)
        CustomProperties[property.Key] = property.Value;
      return true;
    }
  }

  public class RaiseEventOptions { public int[] TargetActors; }

  public class LoadBalancingClient { public Action<EventData> EventReceived; }
}

namespace Photon.Pun
{
  public enum RpcTarget { All }

  public static class PhotonNetwork
  {
    public static Room CurrentRoom;
    public static bool IsMasterClient;
    public static Player LocalPlayer;
    public static readonly LoadBalancingClient NetworkingClient = new();
    public static bool InRoom => CurrentRoom != null;

    /// <summary>
    /// Hands the event straight back to this process's listener whatever the options, where PUN
    /// sends it through the server and returns a bool.
    /// </summary>
    public static void RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions options, SendOptions sendOptions) =>
      NetworkingClient.EventReceived?.Invoke(new EventData { Code = eventCode, CustomData = eventContent });
  }

  public class PhotonView : MonoBehaviour
  {
    public int ViewID;
    public Player Owner;
    public bool IsMine => Owner == PhotonNetwork.LocalPlayer;
    public static PhotonView Find(int viewId) => FindObjectsOfType<PhotonView>().FirstOrDefault(v => v.ViewID == viewId);

    /// <summary>
    /// Runs the named public method at once on every behaviour of this object and its children,
    /// ignoring the target, where PUN sends the call over the network and runs only methods marked
    /// PunRPC.
    /// </summary>
    public void RPC(string methodName, RpcTarget target, params object[] parameters)
    {
      foreach (MonoBehaviour behaviour in gameObject.GetComponentsInChildren<MonoBehaviour>(true))
        behaviour.GetType().GetMethod(methodName)?.Invoke(behaviour, parameters);
    }
  }
}

namespace Photon.Voice
{
  public class FrameOut<T> { public readonly T[] Buf; public FrameOut(T[] buf) => Buf = buf; }
}

namespace Photon.Voice.Unity
{
  public class Speaker : MonoBehaviour
  {
    public void Receive(FrameOut<float> frame) => OnAudioFrame(frame);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnAudioFrame(FrameOut<float> frame) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Unlink() { }

    private void OnDestroy() => Unlink();
  }
}
