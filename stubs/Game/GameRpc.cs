// Stand-in for what Netcode's code generation does for the game's RPCs: a ServerRpc called off the
// server is sent to the host and run there, on the same round (StartOfRound or RoundManager), player
// (by client id) or network object (by id); a ClientRpc run on the host is sent to every client and
// run there too. The calls travel as one named message over the stand-in network. Arguments: int,
// bool, float, ulong, Vector3, NetworkObjectReference, and arrays of int and NetworkObjectReference.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

internal static class GameRpc
{
    private const string MessageName = "Game.Rpc";

    private const byte RoundTarget = 0;
    private const byte PlayerTarget = 1;
    private const byte ObjectTarget = 2;

    /// <summary>Takes the calls that arrive; StartOfRound.Awake calls it.</summary>
    internal static void Listen()
    {
        NetworkManager network = NetworkManager.Singleton;
        if (network != null && network.CustomMessagingManager != null)
        {
            network.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, Received);
        }
    }

    /// <summary>Off the server: sends the call to the host and returns true. On the server: false, so the body runs.</summary>
    internal static bool ToServer(NetworkBehaviour target, string method, params object[] args)
    {
        NetworkManager network = NetworkManager.Singleton;
        if (network == null || !network.IsListening || network.IsServer)
        {
            return false;
        }
        Send(network, NetworkManager.ServerClientId, target, method, args);
        return true;
    }

    /// <summary>On the server: sends the call to every client; the host runs the body itself.</summary>
    internal static void ToClients(NetworkBehaviour target, string method, params object[] args)
    {
        NetworkManager network = NetworkManager.Singleton;
        if (network == null || !network.IsListening || !network.IsServer)
        {
            return;
        }
        foreach (ulong client in network.ConnectedClientsIds.Where(id => id != network.LocalClientId))
        {
            Send(network, client, target, method, args);
        }
    }

    private static void Send(NetworkManager network, ulong to, NetworkBehaviour target, string method, object[] args)
    {
        var body = new MemoryStream();
        using (var w = new BinaryWriter(body))
        {
            if (target is StartOfRound || target is RoundManager)
            {
                w.Write(RoundTarget);
                w.Write(0UL);
            }
            else if (target is PlayerControllerB player)
            {
                w.Write(PlayerTarget);
                w.Write(player.playerClientId);
            }
            else
            {
                w.Write(ObjectTarget);
                w.Write(target.NetworkObjectId);
            }
            w.Write(method);
            w.Write((byte)args.Length);
            foreach (object arg in args)
            {
                switch (arg)
                {
                    case int i: w.Write('i'); w.Write(i); break;
                    case bool b: w.Write('b'); w.Write(b); break;
                    case float f: w.Write('f'); w.Write(f); break;
                    case ulong u: w.Write('u'); w.Write(u); break;
                    case Vector3 v: w.Write('v'); w.Write(v.x); w.Write(v.y); w.Write(v.z); break;
                    case NetworkObjectReference r: w.Write('r'); w.Write(r.NetworkObjectId); break;
                    case int[] ints: w.Write('I'); w.Write(ints.Length); Array.ForEach(ints, w.Write); break;
                    case NetworkObjectReference[] refs: w.Write('R'); w.Write(refs.Length); Array.ForEach(refs, one => w.Write(one.NetworkObjectId)); break;
                    default: throw new ArgumentException("An RPC can't carry " + arg);
                }
            }
        }
        byte[] bytes = body.ToArray();
        var writer = new FastBufferWriter(bytes.Length + sizeof(int), Allocator.Temp);
        writer.WriteValueSafe(bytes);
        network.CustomMessagingManager.SendNamedMessage(MessageName, to, writer);
    }

    private static void Received(ulong sender, FastBufferReader payload)
    {
        payload.ReadValueSafe(out byte[] bytes);
        var r = new BinaryReader(new MemoryStream(bytes));
        byte kind = r.ReadByte();
        ulong id = r.ReadUInt64();
        string method = r.ReadString();
        var args = new object[r.ReadByte()];
        for (int i = 0; i < args.Length; i++)
        {
            switch (r.ReadChar())
            {
                case 'i': args[i] = r.ReadInt32(); break;
                case 'b': args[i] = r.ReadBoolean(); break;
                case 'f': args[i] = r.ReadSingle(); break;
                case 'u': args[i] = r.ReadUInt64(); break;
                case 'v': args[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); break;
                case 'r': args[i] = new NetworkObjectReference { NetworkObjectId = r.ReadUInt64() }; break;
                case 'I': args[i] = Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadInt32()).ToArray(); break;
                default: args[i] = Enumerable.Range(0, r.ReadInt32()).Select(_ => new NetworkObjectReference { NetworkObjectId = r.ReadUInt64() }).ToArray(); break;
            }
        }
        StartOfRound round = StartOfRound.Instance;
        NetworkManager network = NetworkManager.Singleton;
        Component[] targets = kind == RoundTarget ? new Component[] { round, RoundManager.Instance }
            : kind == PlayerTarget ? new Component[] { round != null && id < (ulong)round.allPlayerScripts.Length ? round.allPlayerScripts[id] : null }
            : network != null && network.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject found) && found != null
                ? found.GetComponents<NetworkBehaviour>() : new Component[0];
        foreach (Component target in targets.Where(t => t != null))
        {
            MethodInfo call = AccessTools.Method(target.GetType(), method);
            if (call != null)
            {
                call.Invoke(target, args);
                return;
            }
        }
    }
}
