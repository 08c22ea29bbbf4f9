using System.Collections.Generic;
using TMPro;
using UnityEngine;
using WKMapLoader;
using Object = UnityEngine.Object;

namespace BelneDex
{
    // A lamp handhold: grey while unlit, tinted in a player's colour when lit,
    // and grabbing a lit one is reported to GlowGame.
    public class MapGlowHold : MonoBehaviour
    {
        public int lane = 1;
        public int variant = -1;

        internal bool lit;
        internal Vector3 home;
        internal int owner;
        internal float litAt, litUntil;

        internal static readonly List<MapGlowHold> All = new List<MapGlowHold>();

        CL_Handhold hold;
        Renderer rend;
        Material gray;
        GameObject lamp;

        void OnEnable() { All.Add(this); }
        void OnDisable()
        {
            All.Remove(this);
            SetLit(false);
        }
        void Awake() { home = transform.localPosition; }
        void Start()
        {
            hold = GetComponent<CL_Handhold>();
            rend = GetComponent<Renderer>();
        }

        /// <summary>
        /// A missing CL_Handhold counts as never held.
        /// </summary>
        internal bool Held { get { return hold != null && hold.GetHolding(); } }
        internal bool HasLamp { get { return lamp != null; } }

        void Update()
        {
            // The unlit material, kept for turning the lamp off again.
            if (!lit && rend != null) gray = rend.sharedMaterial;
            // A pull on a lit lamp goes to the game.
            if (lit && Held) GlowGame.OnGrab(this);
        }

        internal void SetLit(bool on, Color color = default(Color))
        {
            if (rend == null) rend = GetComponent<Renderer>();
            // Without a renderer, or with no change, only the flag is set, and no material or
            // light is touched.
            if (rend == null || lit == on) { lit = on; return; }
            if (gray == null) gray = rend.sharedMaterial;
            lit = on;
            // A default (all-zero) colour stands for player 0's colour.
            if (color == default(Color)) color = GlowGame.PlayerColors[0];
            rend.sharedMaterial = on ? MatTools.Tint(gray, color, true) : gray;
            // A lit lamp gets a light of its own while fewer than six are lit.
            if (on && lamp == null && GlowGame.LampCount < 6)
                lamp = MatTools.Lamp(transform, transform.position + transform.forward * 0.4f + Vector3.up * 0.01f,
                    color, 2.5f);
            if (!on && lamp != null) { Object.Destroy(lamp); lamp = null; }
        }
    }

    // A piece of a lane, placed and shown by GlowGame. A spinning piece turns
    // about the point its lane's axis piece marks.
    public class MapLane : MonoBehaviour
    {
        public int lane = 1;
        public int variant = -1;
        public bool spin, axis;

        internal static readonly List<MapLane> All = new List<MapLane>();
        /// <summary>
        /// One axis point per lane and shared across pieces; if a lane has more than one axis
        /// piece, the last to start wins.
        /// </summary>
        static readonly Dictionary<int, Vector3> axes = new Dictionary<int, Vector3>();

        Vector3 basePos;
        Quaternion baseRot;
        float dx;
        bool started;

        const float SpinPeriod = 15f;

        void Start()
        {
            // Read in Start, so anything that moves the piece before Start becomes its rest pose.
            basePos = transform.localPosition;
            baseRot = transform.localRotation;
            // An axis piece marks the point its lane's spinning pieces turn about.
            if (axis) axes[lane] = basePos;
            if (spin) CarryPlayer();
            started = true;
            All.Add(this);
            // Added to All and placed only after basePos is captured, which is what makes Place's
            // started check hold.
            GlowGame.PlaceLane(this);
        }

        void OnDestroy() { All.Remove(this); }

        // Lets the player ride a spinning piece: tagged as a platform, and its
        // layer added to the player's parent mask.
        void CarryPlayer()
        {
            try { gameObject.tag = "Platform"; }
            catch (UnityException e) { PlayRoomPlugin.Log.LogWarning("Drum can't carry the player: " + e.Message); return; }
            ENT_Player p = ENT_Player.playerObject;
            // ORs the piece's layer into the player's parent mask. If no player exists yet, the
            // piece is tagged but the mask is left alone.
            if (p != null) p.parentMask = p.parentMask | (1 << gameObject.layer);
        }

        internal void Place(float dx, bool show)
        {
            // A call before Start does nothing, because basePos is not yet set.
            if (!started) return;
            // Shown only when asked to and when its variant is on the map.
            this.dx = dx;
            show &= GlowGame.OnMap(variant);
            Pose();
            if (gameObject.activeSelf != show) gameObject.SetActive(show);
        }

        // A spinning piece is posed again every frame.
        void Update() { if (spin) Pose(); }

        // The base pose, turned about the lane's axis point if it spins, then
        // moved dx to the side.
        void Pose()
        {
            Vector3 p = basePos;
            Quaternion r = baseRot;
            // A spinning piece whose lane has no axis point yet keeps its base pose until one
            // registers.
            if (spin && axes.TryGetValue(lane, out Vector3 axisPoint))
            {
                // One full turn every SpinPeriod seconds about local X; at t = 3.75 s that is 90
                // degrees.
                Quaternion turn = Quaternion.AngleAxis(Time.time * 360f / SpinPeriod, Vector3.right);
                p = axisPoint + turn * (basePos - axisPoint);
                r = turn * baseRot;
            }
            transform.localPosition = p + Vector3.right * dx;
            transform.localRotation = r;
        }
    }

    // A barrier on a lane: its colliders are on while the lane is not open.
    public class MapBarrier : MonoBehaviour
    {
        public int lane = 1;
        public bool front;

        internal static readonly List<MapBarrier> All = new List<MapBarrier>();

        /// <summary>
        /// Starts in the state its lane has at that moment; later changes come through Set.
        /// </summary>
        void Start() { All.Add(this); Set(!GlowGame.IsOpen(lane)); }
        void OnDestroy() { All.Remove(this); }

        internal void Set(bool on)
        {
            foreach (var c in GetComponents<Collider>()) c.enabled = on;
        }
    }
}
