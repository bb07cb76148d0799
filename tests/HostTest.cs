// Base for the tests: builds objects on the engine stand-in as a prefab would (inactive, wired,
// then activated), runs frames, reads the log lines the stand-in writes, and tears the objects
// down afterwards. The stand-in's state is global, so the tests run one at a time.
using System;
using System.Collections.Generic;
using System.IO;
using FistVR;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class HostTest : IDisposable
{
    private readonly List<GameObject> m_roots = new List<GameObject>();
    private readonly StringWriter m_log = new StringWriter();
    private readonly TextWriter m_console;

    protected HostTest()
    {
        m_console = Console.Out;
        Console.SetOut(m_log);
    }

    public void Dispose()
    {
        Console.SetOut(m_console);
        foreach (GameObject go in m_roots) UnityEngine.Object.DestroyImmediate(go);
    }

    /// <summary>A new object; without a parent it is a root, built inactive until Activate.</summary>
    protected GameObject Make(string name, Transform parent = null, Vector3 localPos = default(Vector3))
    {
        GameObject go = new GameObject(name);
        if (parent == null)
        {
            go.SetActive(false);
            m_roots.Add(go);
        }
        else
        {
            go.transform.SetParent(parent, false);
        }
        go.transform.localPosition = localPos;
        return go;
    }

    protected T Part<T>(string name, Transform parent, Vector3 localPos = default(Vector3)) where T : Component
    {
        return Make(name, parent, localPos).AddComponent<T>();
    }

    protected static void Activate(Component c) { c.transform.root.gameObject.SetActive(true); }

    /// <summary>An active hand whose controller input a test sets.</summary>
    protected FVRViveHand Hand(string name = "Hand")
    {
        GameObject go = Make(name);
        go.SetActive(true);
        return go.AddComponent<FVRViveHand>();
    }

    /// <summary>Puts the object in the hand, as the game does on a grab.</summary>
    protected static void Grab(FVRViveHand hand, FVRInteractiveObject obj)
    {
        hand.ForceSetInteractable(obj);
        obj.BeginInteraction(hand);
    }

    protected static AudioEvent Sound(string name)
    {
        AudioEvent ev = new AudioEvent();
        ev.Clips.Add(new AudioClip { name = name });
        return ev;
    }

    protected static void Frames(int count = 1, float dt = 1f / 90f)
    {
        for (int i = 0; i < count; i++) Time.StandInRunFrame(dt);
    }

    protected string Log { get { return m_log.ToString(); } }

    protected int Count(string text)
    {
        string log = Log;
        int n = 0;
        for (int i = log.IndexOf(text, StringComparison.Ordinal); i >= 0; i = log.IndexOf(text, i + text.Length, StringComparison.Ordinal)) n++;
        return n;
    }

    protected void ClearLog() { m_log.GetStringBuilder().Clear(); }
}
