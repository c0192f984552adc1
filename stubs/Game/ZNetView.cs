// Stands in for the game's class ZNetView: the component that ties a game object to its networked data (ZDO) and
// carries its remote calls. Here every call is handled on this one game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    // While set, new views stay without data, as the game does when it makes prefabs.
    public static bool m_forceDisableInit;

    // The data a view made by ZNetScene for a saved object takes, instead of new data.
    public static ZDO m_initZDO;

    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    // Gives the object its data, filed with the world's objects and the loaded ones when those exist.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_forceDisableInit) return;
        int prefab = Utils.GetPrefabName(gameObject).GetStableHashCode();
        m_zdo = m_initZDO ?? (ZDOMan.instance != null
            ? ZDOMan.instance.CreateNewZDO(transform.position, prefab)
            : new ZDO(new ZDOID(ZDOMan.GetSessionID(), (uint)GetInstanceID()), transform.position, prefab));
        if (ZDOMan.instance == null) m_zdo.SetOwner(ZDOMan.GetSessionID());
        m_initZDO = null;
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    // What the game's ZSyncTransform does: the saved position of an object this game runs follows it.
    private void LateUpdate()
    {
        if (m_zdo != null && m_zdo.IsOwner()) m_zdo.m_position = transform.position;
    }

    // Destroyed with its data, the object is gone from the world (its data too); a view that let go of its data
    // first (ResetZDO: unloaded) leaves it, and ZNetScene loads the object again.
    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
        if (m_zdo != null) ZDOMan.instance?.DestroyZDO(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public void ResetZDO() => m_zdo = null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsOwner()
    {
        return m_zdo != null && m_zdo.IsOwner();
    }

    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();

    public void ClaimOwnership()
    {
        if (m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register(string name, Action<long> f) => m_functions[name] = f;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

    // To the object's owner; the one game here is every game.
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);

    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method, out Delegate f)) return;
        object[] args = new object[parameters.Length + 1];
        args[0] = ZDOMan.GetSessionID();
        parameters.CopyTo(args, 1);
        f.DynamicInvoke(args);
    }
}
