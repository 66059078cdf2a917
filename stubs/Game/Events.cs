// Stand-in for the game's world events: the event director, its events, the tentacle event and
// the pizza party. Plain, with just the behaviour the plug-in expects of them.
using System.Collections.Generic;
using UnityEngine;

public abstract class WorldEvent : MonoBehaviour
{
    // The scheduling fields are the game's; the rotation here reads only idOverride.
#pragma warning disable CS0169, CS0649
    [SerializeField] private string idOverride;
    [SerializeField] private bool schedulable;
    [SerializeField] private float weight;
    [SerializeField] private int minDay, cooldownDays, earliestHour, latestHour;
    [SerializeField] private bool requiresWorkPhase;
    [SerializeField] private int minPlayers;
    [SerializeField] private bool canOverlap, canBeOverlapped, dayEvent;
#pragma warning restore CS0169, CS0649

    public bool IsRunning { get; private set; }

    /// <summary>The id the rotation runs it by: its idOverride, else its type name.</summary>
    public string Id => string.IsNullOrEmpty(idOverride) ? GetType().Name : idOverride;

    public virtual bool ServerCanRun() => true;

    public virtual void ServerTick() { }

    protected virtual void OnServerBegin() { }

    protected virtual void OnServerEnd() { }

    /// <summary>Asks the director to end this event.</summary>
    protected void ServerRequestEnd()
    {
        if (EventDirector.instance != null) EventDirector.instance.ServerEnd(this);
    }

    internal void Begin()
    {
        IsRunning = true;
        OnServerBegin();
    }

    internal void End()
    {
        IsRunning = false;
        OnServerEnd();
    }
}

public class EventDirector : MonoBehaviour
{
    public static EventDirector instance;

    [SerializeField] private WorldEvent[] events = new WorldEvent[0];

    private readonly List<WorldEvent> _running = new List<WorldEvent>();

    public IReadOnlyList<WorldEvent> Running => _running;

    internal void SetEvents(WorldEvent[] value) => events = value;

    private void Awake()
    {
        instance = this;
    }

    public void ServerForceRun(WorldEvent evt, bool sendMessage = true, bool aggressive = true)
    {
        if (evt == null || evt.IsRunning) return;
        if (evt is TentacleEvent tentacles) tentacles.aggressive = aggressive;
        _running.Add(evt);
        evt.Begin();
    }

    public void ServerEnd(WorldEvent evt)
    {
        if (evt == null) return;
        _running.Remove(evt);
        evt.End();
    }

    private void Update()
    {
        foreach (WorldEvent evt in _running.ToArray())
            if (evt != null && evt.IsRunning) evt.ServerTick();
    }

    /// <summary>The rotation, for the host: runs the event of that id, or says why not.</summary>
    public string ServerRunFromRotation(string id)
    {
        foreach (WorldEvent evt in events)
        {
            if (evt == null || evt.Id != id) continue;
            if (evt.IsRunning) return "event " + id + " is already running";
            if (!evt.ServerCanRun()) return "event " + id + " cannot run now";
            ServerForceRun(evt);
            return "event " + id + " started";
        }
        return "no event " + id + " in the rotation";
    }
}

public class TentacleEvent : WorldEvent
{
    [SerializeField] private bool grabEnabled = true;
    [SerializeField] private float lifetimeSeconds = 20f;
    internal bool aggressive = true;
    private float _began;
    private readonly List<GameObject> _tentacles = new List<GameObject>();

    public bool GrabEnabled => grabEnabled;
    public bool Aggressive => aggressive;

    public override bool ServerCanRun() => FindFirstObjectByType<EggMeshGenerator>() != null;

    protected override void OnServerBegin()
    {
        _began = Time.time;
        EggMeshGenerator egg = FindFirstObjectByType<EggMeshGenerator>();
        Vector3 center = egg != null ? egg.transform.position : Vector3.zero;
        float radius = egg != null ? egg.Radius + 0.5f : 2f;
        for (int i = 0; i < 4; i++)
        {
            float angle = Mathf.PI * 0.5f * i;
            var tentacle = new GameObject("Tentacle" + i);
            tentacle.transform.position = center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            var tip = new GameObject("Tip");
            tip.transform.SetParent(tentacle.transform, false);
            tip.transform.localPosition = new Vector3(0f, 3f, 0f);
            tentacle.AddComponent<Tentacle>().Tip = tip.transform;
            _tentacles.Add(tentacle);
        }
        Debug.Log("Tentacles rise (aggressive " + aggressive + ", grab " + grabEnabled + ").");
    }

    public override void ServerTick()
    {
        if (Time.time - _began >= lifetimeSeconds) ServerRequestEnd();
    }

    protected override void OnServerEnd()
    {
        foreach (GameObject tentacle in _tentacles) Destroy(tentacle);
        _tentacles.Clear();
        Debug.Log("Tentacles retract.");
    }
}

public class Tentacle : MonoBehaviour
{
    public Transform Tip;
}

public class PizzaPartyEvent : WorldEvent
{
    public struct PizzaPlace
    {
        public Transform point;
    }

    [SerializeField] private GameObject[] dressing;
    [SerializeField] private PizzaPlace[] pizzaPoints;
    [SerializeField] private Transform[] hatPoints;

    internal void Setup(GameObject[] dressing, PizzaPlace[] pizzaPoints, Transform[] hatPoints)
    {
        this.dressing = dressing;
        this.pizzaPoints = pizzaPoints;
        this.hatPoints = hatPoints;
    }
}
