/*
 * Keeps the lists of straight rulers and set squares and bends dry-ink strokes onto their edges.
 * In TryProject, a stroke's Down phase picks the best edge candidate near the point and stores it
 * in _lockedByContact under the stroke's session key. Later Move and Up calls project each point
 * onto that same locked edge, pushed outward by half the ink width, until Up removes the lock.
 * Each projection also raises StrokeMeasureChanged with the length drawn along the edge in the
 * tool's unit. Manip contacts are forwarded to RulerManipInkSuppress and
 * RulerDryInkSessionContacts so strokes from a contact that is moving a tool are not snapped, and
 * removing a tool drops its locks.
 */
using System.Windows;
using CalmeFen.Ink;
using CalmeFen.Toolbar.Pointer;

namespace CalmeFen.Ruler;

/// <summary>
/// Snaps pen-dry strokes near ruler, set square, or triangle edges.
/// </summary>
public sealed class RulerConstraintService
{
    /// <summary>Outermost snap band width (magenta border) in DIPs; triangle matches 直尺界外.</summary>
    public const double SnapThresholdDip = 18;

    /// <summary>Ruler 界外 / triangle 辺外 ink band in DIPs.</summary>
    public const double EdgeInkBandAboveScaleDip = 10.0;

    /// <summary>
    /// Fixed session id passed with a contact id to
    /// DryInkStrokeSessionController.CombineSessionKey, so a contact's combined dry key can be
    /// found when clearing locks or checking suppression.
    /// </summary>
    private const int FingerPrimarySessionId = 32765;

    /// <summary>
    /// XOR mask applied to a key in ResolveManipSuppressLookupIds; because XOR undoes itself,
    /// masking either form of a key yields the other.
    /// </summary>
    private const int CombinedContactMask = -1342177280 ^ 2147287040;

    /// <summary>
    /// Per-stroke record of the tool edge a stroke snapped to. The candidate builders create it
    /// with identity only, and RefreshLockedEdge fills EdgeStart, EdgeEnd and OutwardNormal from
    /// the live tool before each projection, so moving the tool mid-stroke moves the edge the
    /// stroke follows.
    /// </summary>
    private sealed class LockedSnap
    {
        public required Guid ToolId { get; init; }
        /// <summary>0 for straight ruler; 0–2 for set square / triangle edge.</summary>
        public int EdgeIndex { get; init; }
        /// <summary>
        /// Chooses whether ToolId is resolved through FindSetSquare or FindRuler and how the edge
        /// is rebuilt.
        /// </summary>
        public bool IsSetSquare { get; init; }
        public Point EdgeStart { get; set; }
        public Point EdgeEnd { get; set; }
        /// <summary>Tool-interior → ink outside normal (unit length).</summary>
        public Vector OutwardNormal { get; set; }
        /// <summary>Centerline → outer pen edge (half measured stroke width in DIP).</summary>
        public double InkHalfWidthDip { get; set; }
        /// <summary>
        /// Ink-space start of the stroke, already offset outward; fixed at Down and used as the
        /// origin of the measured length.
        /// </summary>
        public Point StartProj { get; set; }
        /// <summary>
        /// Latest projected point, updated on every Move and on Up.
        /// </summary>
        public Point CurrentProj { get; set; }
    }

    /// <summary>
    /// One possible snap for a point, ranked against the others by IsBetterSnapCandidate.
    /// </summary>
    private sealed class SnapCandidate
    {
        public required LockedSnap Lock { get; init; }
        public required Point Projected { get; init; }
        /// <summary>
        /// Distance in DIPs from the pen point to its clamped projection on the edge segment.
        /// </summary>
        public required double Distance { get; init; }
        public required int ZOrder { get; init; }
        /// <summary>
        /// True when the point lies in the tool's edge ink band; such a candidate beats any
        /// non-band candidate regardless of distance.
        /// </summary>
        public required bool FromEdgeInkBand { get; init; }
    }

    private readonly List<StraightRulerModel> _rulers = new();
    private readonly List<SetSquareModel> _setSquares = new();
    /// <summary>
    /// Active locks keyed by dry session key; a key stays present from a snapping Down until Up,
    /// tool removal, contact clearing or a full reset.
    /// </summary>
    private readonly Dictionary<int, LockedSnap> _lockedByContact = new();

    /// <summary>
    /// Raised after a tool is added or removed, or after everything is cleared; not raised for a
    /// duplicate add or for removing an unknown id.
    /// </summary>
    public event Action? RulersChanged;

    /// <summary>Reports edge-measured stroke length in native tool units while inking on a tool edge.</summary>
    public event Action<Guid, double>? StrokeMeasureChanged;

    /// <summary>
    /// Reports the segment from the stroke's start projection to its latest projection; returns
    /// false with all zeros when the session has no lock.
    /// </summary>
    public bool TryGetLockedStrokeSegment(int drySessionKey, out double startX, out double startY, out double endX, out double endY)
    {
        startX = startY = endX = endY = 0;
        if (!_lockedByContact.TryGetValue(drySessionKey, out var locked))
        {
            return false;
        }

        startX = locked.StartProj.X;
        startY = locked.StartProj.Y;
        endX = locked.CurrentProj.X;
        endY = locked.CurrentProj.Y;
        return true;
    }

    public IReadOnlyList<StraightRulerModel> Rulers => _rulers;

    public IReadOnlyList<SetSquareModel> SetSquares => _setSquares;

    /// <summary>
    /// Ids are unique: adding a model whose Id is already present is ignored and raises no event.
    /// </summary>
    public void AddRuler(StraightRulerModel model)
    {
        if (_rulers.Any(r => r.Id == model.Id))
        {
            return;
        }

        _rulers.Add(model);
        RulersChanged?.Invoke();
    }

    public void AddSetSquare(SetSquareModel model)
    {
        if (_setSquares.Any(s => s.Id == model.Id))
        {
            return;
        }

        _setSquares.Add(model);
        RulersChanged?.Invoke();
    }

    /// <summary>
    /// Strokes locked to the removed tool lose their lock so their later points pass through
    /// unsnapped; when no tool of either kind is left, all suppression and session tracking is
    /// reset as well.
    /// </summary>
    public void RemoveRuler(Guid id)
    {
        var removed = _rulers.RemoveAll(r => r.Id == id);
        if (removed == 0)
        {
            return;
        }

        ClearLockedSnapsForTool(id);
        if (_rulers.Count == 0 && _setSquares.Count == 0)
        {
            ResetAllInkInteractionState();
        }
        RulersChanged?.Invoke();
    }

    public void RemoveSetSquare(Guid id)
    {
        if (_setSquares.RemoveAll(s => s.Id == id) == 0)
        {
            return;
        }

        ClearLockedSnapsForTool(id);
        if (_rulers.Count == 0 && _setSquares.Count == 0)
        {
            ResetAllInkInteractionState();
        }
        RulersChanged?.Invoke();
    }

    /// <summary>
    /// Empties both tool lists, every lock and both tracking sets, then notifies even if nothing
    /// was present.
    /// </summary>
    public void ClearAllRulers()
    {
        _rulers.Clear();
        _setSquares.Clear();
        ResetAllInkInteractionState();
        RulersChanged?.Invoke();
    }

    public StraightRulerModel? FindRuler(Guid id) =>
        _rulers.FirstOrDefault(r => r.Id == id);

    public SetSquareModel? FindSetSquare(Guid id) =>
        _setSquares.FirstOrDefault(s => s.Id == id);

    /// <param name="contactId">Positive = touch / digitizer; zero = mouse manip (Surface pen-as-mouse).</param>
    public void TrackManipContact(int contactId)
    {
        if (contactId == 0)
        {
            // Only gate dry ink while mouse-as-manip — never for digitizer touch (Surface).
            if (ContactManager.ActiveCount > 0)
            {
                return;
            }

            RulerManipInkSuppress.TrackMouseManip();
            return;
        }

        // For a real contact, any lock held under the raw id or its combined session key is
        // dropped first and the contact stops counting as a dry-ink session, so a touch that
        // starts moving a tool cannot keep drawing along an edge.
        ClearInkSessionForDigitizerContact(contactId);
        RulerDryInkSessionContacts.Untrack(contactId);
        RulerManipInkSuppress.Track(contactId);
    }

    /// <param name="contactId">Zero = mouse manip finished.</param>
    public void UntrackManipContact(int contactId)
    {
        if (contactId == 0)
        {
            RulerManipInkSuppress.UntrackMouseManip();
            return;
        }

        // Suppression is lifted first, together with any mouse-manip that
        // UntrackLeakedMouseManipAfterDigitizerDrag ties to this contact; session and lock state
        // are then cleared so the contact's next stroke starts fresh.
        RulerManipInkSuppress.Untrack(contactId);
        RulerManipInkSuppress.UntrackLeakedMouseManipAfterDigitizerDrag(contactId);
        RulerDryInkSessionContacts.Untrack(contactId);
        ClearInkSessionForDigitizerContact(contactId);
    }

    /// <summary>
    /// RulerManipInkSuppress and RulerDryInkSessionContacts are called through their type names, so
    /// this clears state that is not owned by this instance alone.
    /// </summary>
    public void ResetAllInkInteractionState()
    {
        _lockedByContact.Clear();
        RulerManipInkSuppress.ClearAll();
        RulerDryInkSessionContacts.ClearAll();
    }

    private void ClearLockedSnapsForTool(Guid toolId)
    {
        // Keys are copied with ToList so entries can be removed while iterating.
        foreach (var key in _lockedByContact.Keys.ToList())
        {
            if (_lockedByContact.TryGetValue(key, out var locked) && locked.ToolId == toolId)
            {
                _lockedByContact.Remove(key);
            }
        }
    }

    /// <summary>
    /// Suppresses ink for a digitizer contact while its manip is active.
    /// Accepts dry-stroke session keys and non-zero touch contact ids (not mouse-as-manip, id 0).
    /// </summary>
    public bool ShouldSuppressInkForContact(int drySessionKeyOrContactId)
    {
        // Dry-stroke session key or raw contact id.
        if (RulerManipInkSuppress.ShouldSuppress(drySessionKeyOrContactId))
        {
            return true;
        }

        // Also tries the derived forms of the same key, so a suppression registered under a raw
        // contact id is found for a combined session key and the reverse; id 0 is skipped so
        // mouse-manip does not match here.
        foreach (var lookupId in ResolveManipSuppressLookupIds(drySessionKeyOrContactId))
        {
            if (lookupId != 0 && RulerManipInkSuppress.ShouldSuppress(lookupId))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Yields the key, then its combined finger-session key, then its XOR-masked form, each only
    /// when it differs from the keys already yielded.
    /// </summary>
    private static IEnumerable<int> ResolveManipSuppressLookupIds(int sessionOrContactKey)
    {
        yield return sessionOrContactKey;

        var dryKey = DryInkStrokeSessionController.CombineSessionKey(
            FingerPrimarySessionId,
            sessionOrContactKey);
        if (dryKey != sessionOrContactKey)
        {
            yield return dryKey;
        }

        var combinedContact = sessionOrContactKey ^ CombinedContactMask;
        if (combinedContact != sessionOrContactKey && combinedContact != dryKey)
        {
            yield return combinedContact;
        }
    }

    private void ClearInkSessionForDigitizerContact(int contactId)
    {
        // A lock may be stored under the raw contact id or under its combined session key, so both
        // are removed.
        _lockedByContact.Remove(contactId);
        _lockedByContact.Remove(DryInkStrokeSessionController.CombineSessionKey(
            FingerPrimarySessionId,
            contactId));
    }

    /// <summary>Pen / touch near outer 界外 band — enters ink mode and projects to edge.</summary>
    public bool TryGetEdgeInkBandSnap(double x, double y, out Guid rulerId, out double projectedX, out double projectedY)
    {
        // Outputs default to the unmoved point and an empty id, so callers can use them even when
        // no snap is found.
        rulerId = Guid.Empty;
        projectedX = x;
        projectedY = y;
        if (_rulers.Count == 0 && _setSquares.Count == 0)
        {
            return false;
        }

        // Only band candidates count here; plain proximity within SnapThresholdDip is ignored.
        if (!TryFindBestSnap(new Point(x, y), edgeInkBandOnly: true, out var snap) || snap == null)
        {
            return false;
        }

        rulerId = snap.Lock.ToolId;
        projectedX = snap.Projected.X;
        projectedY = snap.Projected.Y;
        return true;
    }

    /// <summary>
    /// Hit test only: unlike TryGetEdgeInkBandSnap, it ranks no tools and creates no lock.
    /// </summary>
    public bool IsPointInAnyEdgeInkBand(double x, double y)
    {
        var p = new Point(x, y);
        if (_rulers.Any(r => IsInEdgeInkBandLocal(p, r)))
        {
            return true;
        }

        return _setSquares.Any(s => SetSquareGeometry.IsInAnyEdgeInkBand(p, s));
    }

    private static bool IsInEdgeInkBandLocal(Point p, StraightRulerModel ruler)
    {
        // Both margins grow with Scale, e.g. 10 DIP each at Scale 1 and 15 at Scale 1.5.
        var (outer, inner) = RulerGeometry.GetScaledEdgeInkBandMargins(ruler.Scale);
        return RulerGeometry.IsInEdgeInkBand(p, ruler, outer, inner);
    }

    /// <summary>
    /// Per-point entry for dry strokes: Down picks a new lock, while Move and Up follow the
    /// existing one. Up always leaves no lock for the key. Returns true only when the outputs were
    /// snapped; otherwise they equal the input point.
    /// </summary>
    public bool TryProject(
        double x,
        double y,
        int drySessionKey,
        RulerInkPhase phase,
        double inkHalfWidthDip,
        out double projectedX,
        out double projectedY)
    {
        projectedX = x;
        projectedY = y;
        // With no tools nothing can snap, but Up still clears a stale lock.
        if (_rulers.Count == 0 && _setSquares.Count == 0)
        {
            if (phase == RulerInkPhase.Up)
            {
                _lockedByContact.Remove(drySessionKey);
            }

            return false;
        }

        // A contact that is moving a tool gets no snapping, even if it already held a lock.
        if (ShouldSuppressInkForContact(drySessionKey))
        {
            if (phase == RulerInkPhase.Up)
            {
                _lockedByContact.Remove(drySessionKey);
            }

            return false;
        }

        var p = new Point(x, y);

        if (phase == RulerInkPhase.Down)
        {
            // Down always replaces any earlier lock for this key; a negative ink width is clamped
            // to 0 so the offset can never point inward.
            if (TryFindBestSnap(p, edgeInkBandOnly: false, out var down) && down != null)
            {
                // The candidate's lock has no geometry yet, so the edge and normal must be loaded
                // before the offset is applied.
                RefreshLockedEdge(down.Lock);
                down.Lock.InkHalfWidthDip = Math.Max(0, inkHalfWidthDip);
                var onEdge = down.Projected;
                // Example: edge point (100,50), outward normal (0,-1) and half width 2 give start
                // (100,48), so the stroke's centerline runs 2 DIP outside and its inner side
                // touches the edge.
                var start = ApplyInkOutwardOffset(onEdge, down.Lock);
                down.Lock.StartProj = start;
                down.Lock.CurrentProj = start;
                _lockedByContact[drySessionKey] = down.Lock;
                projectedX = start.X;
                projectedY = start.Y;
                PublishStrokeMeasure(down.Lock);
                return true;
            }

            // A Down with no candidate leaves the stroke free.
            _lockedByContact.Remove(drySessionKey);
            return false;
        }

        // Move and Up follow only the edge chosen at Down and never search again, so the pen can
        // drift far from the edge and still be projected onto it.
        if (_lockedByContact.TryGetValue(drySessionKey, out var locked))
        {
            // If the tool was removed mid-stroke, the lock is dropped and the point passes through
            // unsnapped.
            if (!ToolStillExists(locked))
            {
                _lockedByContact.Remove(drySessionKey);
                if (phase == RulerInkPhase.Up)
                {
                    return false;
                }
            }
            else
            {
                RefreshLockedEdge(locked);
                // The projection is clamped to the segment, so points beyond an end stick to that
                // end.
                var onEdge = RulerGeometry.ProjectOntoEdgeSegment(
                    locked.EdgeStart,
                    locked.EdgeEnd,
                    p);
                var edgeProj = ApplyInkOutwardOffset(onEdge, locked);
                projectedX = edgeProj.X;
                projectedY = edgeProj.Y;
                locked.CurrentProj = edgeProj;

                // The measure is published in both phases; Up also ends the lock.
                if (phase == RulerInkPhase.Up)
                {
                    PublishStrokeMeasure(locked);
                    _lockedByContact.Remove(drySessionKey);
                }
                else
                {
                    PublishStrokeMeasure(locked);
                }

                return true;
            }
        }

        if (phase == RulerInkPhase.Up)
        {
            _lockedByContact.Remove(drySessionKey);
        }

        return false;
    }

    private bool ToolStillExists(LockedSnap locked)
    {
        return locked.IsSetSquare
            ? FindSetSquare(locked.ToolId) != null
            : FindRuler(locked.ToolId) != null;
    }

    /// <summary>
    /// Reloads the edge endpoints and outward normal from the tool's current pose; if the tool is
    /// gone, the previous geometry is kept.
    /// </summary>
    private void RefreshLockedEdge(LockedSnap locked)
    {
        if (locked.IsSetSquare)
        {
            if (FindSetSquare(locked.ToolId) is not { } sq)
            {
                return;
            }

            var (e0, e1) = SetSquareGeometry.GetEdgeInk(sq, locked.EdgeIndex);
            locked.EdgeStart = e0;
            locked.EdgeEnd = e1;
            locked.OutwardNormal = ComputeSetSquareOutwardNormal(sq, locked.EdgeIndex, e0, e1);
            return;
        }

        if (FindRuler(locked.ToolId) is not { } ruler)
        {
            return;
        }

        var (r0, r1) = RulerGeometry.GetSnapEdge(ruler);
        locked.EdgeStart = r0;
        locked.EdgeEnd = r1;
        locked.OutwardNormal = ComputeStraightRulerOutwardNormal(ruler, r0, r1);
    }

    private static Vector ComputeStraightRulerOutwardNormal(
        StraightRulerModel ruler,
        Point e0,
        Point e1)
    {
        // The ruler's center lies on the interior side of its snap edge, so the inward normal
        // toward it is negated to get the outward one.
        var inward = RulerGeometry.GetEdgeInwardNormal(e0, e1, ruler.CenterInk);
        return new Vector(-inward.X, -inward.Y);
    }

    private static Vector ComputeSetSquareOutwardNormal(
        SetSquareModel sq,
        int edgeIndex,
        Point e0,
        Point e1)
    {
        // For a triangle edge, the opposite vertex is on the interior side, so after conversion to
        // ink space it serves as the inward hint.
        SetSquareGeometry.GetLocalVertices(sq, out var a, out var b, out var c);
        var opp = SetSquareGeometry.GetOppositeVertexLocal(edgeIndex, a, b, c);
        var oppInk = SetSquareGeometry.LocalToInk(sq, opp);
        var inward = RulerGeometry.GetEdgeInwardNormal(e0, e1, oppInk);
        return new Vector(-inward.X, -inward.Y);
    }

    private static Point ApplyInkOutwardOffset(Point onEdge, LockedSnap locked)
    {
        // A zero width places the stroke's centerline exactly on the edge.
        if (locked.InkHalfWidthDip <= 0)
        {
            return onEdge;
        }

        var normal = locked.OutwardNormal;
        var offset = locked.InkHalfWidthDip;
        return new Point(
            onEdge.X + normal.X * offset,
            onEdge.Y + normal.Y * offset);
    }

    /// <summary>
    /// Nothing is published if the tool is gone or its scale makes a unit nearly zero DIPs long.
    /// </summary>
    private void PublishStrokeMeasure(LockedSnap locked)
    {
        RulerUnit unit;
        double scale;

        if (locked.IsSetSquare)
        {
            if (FindSetSquare(locked.ToolId) is not { } sq)
            {
                return;
            }

            unit = sq.Unit;
            scale = sq.Scale;
        }
        else
        {
            if (FindRuler(locked.ToolId) is not { } ruler)
            {
                return;
            }

            unit = ruler.Unit;
            scale = ruler.Scale;
        }

        // Length is measured along the edge direction between the two projections, so their shared
        // outward offset cancels; e.g. projections 377.95 DIP apart, in Cm at Scale 1, give 10.
        var edgeDip = RulerGeometry.DistanceAlongEdge(
            locked.EdgeStart,
            locked.EdgeEnd,
            locked.StartProj,
            locked.CurrentProj);
        // DIPs per unit at Scale 1: the Cm value, or one tenth of it for any other unit.
        var widthPerUnit = unit == RulerUnit.Cm ? 37.7952755906 : 3.77952755906;
        var dipPerUnit = widthPerUnit * scale;
        // Guards the division below against a zero or negative scale.
        if (dipPerUnit < 1e-6)
        {
            return;
        }

        var strokeValue = edgeDip / dipPerUnit;
        StrokeMeasureChanged?.Invoke(locked.ToolId, strokeValue);
    }

    /// <summary>
    /// Gathers candidates from every ruler and set square and keeps the best; in band-only mode,
    /// tools whose band misses the point add nothing.
    /// </summary>
    private bool TryFindBestSnap(Point p, bool edgeInkBandOnly, out SnapCandidate? best)
    {
        var candidates = new List<SnapCandidate>();

        foreach (var ruler in _rulers)
        {
            CollectStraightRulerSnapCandidates(p, ruler, edgeInkBandOnly, candidates);
        }

        foreach (var sq in _setSquares)
        {
            CollectSetSquareSnapCandidates(p, sq, edgeInkBandOnly, candidates);
        }

        best = SelectBestSnapCandidate(candidates);
        return best != null;
    }

    private static void CollectStraightRulerSnapCandidates(
        Point p,
        StraightRulerModel ruler,
        bool edgeInkBandOnly,
        List<SnapCandidate> candidates)
    {
        // A straight ruler offers a single snap edge, index 0.
        var (a, b) = RulerGeometry.GetSnapEdge(ruler);
        var (outer, inner) = RulerGeometry.GetScaledEdgeInkBandMargins(ruler.Scale);
        var inInkBand = RulerGeometry.IsInEdgeInkBand(p, ruler, outer, inner);

        if (TryCreateEdgeSnapCandidate(
                p, a, b, inInkBand, edgeInkBandOnly, ruler.Id, edgeIndex: 0, isSetSquare: false,
                ruler.ZOrder, out var candidate))
        {
            candidates.Add(candidate!);
        }
    }

    private static void CollectSetSquareSnapCandidates(
        Point p,
        SetSquareModel sq,
        bool edgeInkBandOnly,
        List<SnapCandidate> candidates)
    {
        var (outer, inner) = RulerGeometry.GetScaledEdgeInkBandMargins(sq.Scale);

        // A set-square band hit is taken at once; its three plain edges are tried only when the
        // point is in none of its bands.
        if (TryPickSetSquareInkBandSnap(sq, p, outer, inner, out var inkBandCandidate))
        {
            candidates.Add(inkBandCandidate!);
            return;
        }

        if (edgeInkBandOnly)
        {
            return;
        }

        // Each edge within SnapThresholdDip adds its own candidate, so one set square can
        // contribute up to three.
        for (var edgeIndex = 0; edgeIndex < 3; edgeIndex++)
        {
            var (s0, s1) = SetSquareGeometry.GetEdgeInk(sq, edgeIndex);
            if (TryCreateEdgeSnapCandidate(
                    p, s0, s1, inZone: false, edgeInkBandOnly, sq.Id, edgeIndex, isSetSquare: true,
                    sq.ZOrder, out var candidate))
            {
                candidates.Add(candidate!);
            }
        }
    }

    private static SnapCandidate? SelectBestSnapCandidate(List<SnapCandidate> candidates)
    {
        if (candidates.Count == 0)
        {
            return null;
        }

        // Linear scan; on an equal rank the earlier candidate stays, and rulers are collected
        // before set squares.
        var best = candidates[0];
        for (var i = 1; i < candidates.Count; i++)
        {
            if (IsBetterSnapCandidate(candidates[i], best))
            {
                best = candidates[i];
            }
        }

        return best;
    }

    /// <summary>
    /// Band candidates beat non-band ones; otherwise a distance lead of more than 0.5 DIP decides,
    /// and within that tolerance the higher ZOrder wins. Example: 3.0 against 3.4 DIP is a tie
    /// settled by ZOrder, while 3.0 against 3.6 goes to 3.0.
    /// </summary>
    private static bool IsBetterSnapCandidate(SnapCandidate candidate, SnapCandidate best)
    {
        if (candidate.FromEdgeInkBand && !best.FromEdgeInkBand)
        {
            return true;
        }

        if (!candidate.FromEdgeInkBand && best.FromEdgeInkBand)
        {
            return false;
        }

        if (candidate.Distance < best.Distance - 0.5)
        {
            return true;
        }

        if (candidate.Distance > best.Distance + 0.5)
        {
            return false;
        }

        return candidate.ZOrder > best.ZOrder;
    }

    private static bool TryCreateEdgeSnapCandidate(
        Point p,
        Point a,
        Point b,
        bool inZone,
        bool edgeInkBandOnly,
        Guid toolId,
        int edgeIndex,
        bool isSetSquare,
        int zOrder,
        out SnapCandidate? candidate)
    {
        candidate = null;
        Point projected;
        double distance;

        // Inside the band the projection always succeeds at any distance. Outside it the point
        // must be within SnapThresholdDip of the segment, and band-only searches reject it
        // outright.
        if (inZone)
        {
            RulerGeometry.TryProjectToSegment(p, a, b, double.MaxValue, out projected, out distance);
        }
        else
        {
            if (edgeInkBandOnly)
            {
                return false;
            }

            if (!RulerGeometry.TryProjectToSegment(p, a, b, SnapThresholdDip, out projected, out distance))
            {
                return false;
            }
        }

        // The lock carries only identity here; edge geometry is filled later by RefreshLockedEdge.
        candidate = new SnapCandidate
        {
            Lock = new LockedSnap
            {
                ToolId = toolId,
                EdgeIndex = edgeIndex,
                IsSetSquare = isSetSquare
            },
            Projected = projected,
            Distance = distance,
            ZOrder = zOrder,
            FromEdgeInkBand = inZone
        };
        return true;
    }

    /// <summary>
    /// A point near a corner can lie in two or three edge bands, and
    /// SetSquareGeometry.ResolveInkBandEdgeAmbiguity then picks one of them.
    /// </summary>
    private static bool TryPickSetSquareInkBandSnap(
        SetSquareModel sq,
        Point p,
        double outside,
        double inside,
        out SnapCandidate? candidate)
    {
        candidate = null;
        var projections = new List<(int EdgeIndex, Point Projected, double Distance)>();

        for (var edgeIndex = 0; edgeIndex < 3; edgeIndex++)
        {
            if (SetSquareGeometry.IsInEdgeInkBand(p, sq, edgeIndex, outside, inside))
            {
                var (e0, e1) = SetSquareGeometry.GetEdgeInk(sq, edgeIndex);
                RulerGeometry.TryProjectToSegment(p, e0, e1, double.MaxValue, out var proj, out var dist);
                projections.Add((edgeIndex, proj, dist));
            }
        }

        if (projections.Count == 0)
        {
            return false;
        }

        var edgeIndexToUse = projections.Count == 1
            ? projections[0].EdgeIndex
            : SetSquareGeometry.ResolveInkBandEdgeAmbiguity(sq, p, projections);

        // Item1 is the EdgeIndex element of the tuple.
        var chosen = projections.First(pr => pr.Item1 == edgeIndexToUse);
        candidate = new SnapCandidate
        {
            Lock = new LockedSnap { ToolId = sq.Id, EdgeIndex = edgeIndexToUse, IsSetSquare = true },
            Projected = chosen.Projected,
            Distance = chosen.Distance,
            ZOrder = sq.ZOrder,
            FromEdgeInkBand = true
        };
        return true;
    }
}
