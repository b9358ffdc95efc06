// Stand-in for the Photon PUN network layer (Photon.Pun): PhotonView with ViewIDs given at spawn,
// PhotonView.Find, RPCs run on this machine's [PunRPC] methods for targets that include it (this
// machine is always the master), PhotonStream, PhotonMessageInfo. There are no other machines.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public bool IsMasterClient;
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)] public sealed class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public Player Sender;
        public PhotonView photonView;
    }

    public interface IPunObservable { void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info); }

    public class PhotonStream
    {
        readonly Queue<object> data = new();
        public bool IsWriting { get; set; }
        public void SendNext(object o) => data.Enqueue(o);
        public object ReceiveNext() => data.Dequeue();
    }

    public static class PhotonNetwork
    {
        public static Player LocalPlayer { get; } = new() { IsMasterClient = true };
        public static Player MasterClient => LocalPlayer;
        /// <summary>
        /// Always true in this stub; in PUN this is true only while the local client is the room's
        /// master client.
        /// </summary>
        public static bool IsMasterClient => true;
        /// <summary>Every RPC sent: method, target and arguments, for whoever reads them back.</summary>
        public static readonly List<(string method, RpcTarget target, object[] args)> Sent = new();
        static int nextViewId = 1;
        internal static readonly Dictionary<int, PhotonView> Views = new();
        internal static int Allocate() => nextViewId++;
    }

    public class PhotonView : MonoBehaviour
    {
        [NonSerialized] int viewId;
        public List<Component> ObservedComponents = new();
        public int ViewID { get => viewId; set { if (viewId != 0) PhotonNetwork.Views.Remove(viewId); viewId = value; if (value != 0) PhotonNetwork.Views[value] = this; } }

        /// <summary>
        /// Every view gets a fresh ID on Awake in this stub; in PUN a view added at runtime keeps
        /// ViewID 0 until an ID is allocated or set.
        /// </summary>
        void Awake() { if (viewId == 0) ViewID = PhotonNetwork.Allocate(); }
        void OnDestroy() { if (viewId != 0 && PhotonNetwork.Views.TryGetValue(viewId, out var v) && ReferenceEquals(v, this)) PhotonNetwork.Views.Remove(viewId); }

        public static PhotonView Find(int viewId) => PhotonNetwork.Views.TryGetValue(viewId, out var v) && v ? v : null;

        public void RPC(string methodName, RpcTarget target, params object[] args)
        {
            args ??= new object[0];
            PhotonNetwork.Sent.Add((methodName, target, args));
            if (target is RpcTarget.Others or RpcTarget.OthersBuffered) return;
            var info = new PhotonMessageInfo { Sender = PhotonNetwork.MasterClient, photonView = this };
            bool found = false;
            foreach (var c in gameObject.GetComponents<MonoBehaviour>())
                foreach (var m in c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                             .Where(m => m.Name == methodName && m.IsDefined(typeof(PunRPC))))
                {
                    var ps = m.GetParameters();
                    object[] call = ps.Length == args.Length + 1 && ps[^1].ParameterType == typeof(PhotonMessageInfo) ? args.Append(info).ToArray() : args;
                    if (call.Length != ps.Length) continue;
                    found = true;
                    try { m.Invoke(c, call); }
                    catch (TargetInvocationException e) { UnityEngine.Debug.LogException(e.InnerException); }
                }
            if (!found) UnityEngine.Debug.LogError($"PhotonView with ID {ViewID} has no RPC method {methodName} taking {args.Length} arguments");
        }
    }
}
