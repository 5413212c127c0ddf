/*
 * Tracks a per-station self-check: each station key owns a session holding its device list and the
 * set of progress units already exercised. Console devices count as one unit and encoder devices
 * as two, one per direction. Begin or BeginPreserving creates the session. MarkInput and Restore
 * add units, Reset clears them, and End drops the session. Every change that adds or clears units
 * raises ProgressChanged with the done and total counts, so listeners can redraw without polling.
 */
namespace TorveRia.Services;

/// <summary>
/// 自检逐项输入状态追踪（已动过的不再重新推送）。
/// 每个工位（groupKey）拥有独立进度表与事件。
/// 控制台项：任意输入 → Done。
/// 编码器项：L/R 各动过一次才 Done（方向码 0/1=L，2/3=R）。
/// ProgressChanged：(groupKey, 已完成, 总数)。
/// </summary>
public sealed class SelfCheckTracker
{
    /// <summary>
    /// One session per station key; Begin overwrites any earlier session for the same key, and once
    /// End removes it every query returns its empty default.
    /// </summary>
    private readonly Dictionary<string, Session> _byGroup = new();

    /// <summary>(groupKey, 已完成, 总数)。</summary>
    public event Action<string, int, int>? ProgressChanged;

    /// <summary>Done 的 key = (Module, Device, Dir)；Dir：""=控制台，"L"/"R"=编码器。</summary>
    private sealed class Session
    {
        public required string Role;
        /// <summary>
        /// Items keep their Kind here, and every lookup matches on Module and Device only, taking
        /// the first hit.
        /// </summary>
        public required List<(string Module, string Device, string Kind)> All;
        /// <summary>
        /// Being a set, a repeated input adds nothing, which is what keeps already-moved controls
        /// from counting again.
        /// </summary>
        public readonly HashSet<(string Module, string Device, string Dir)> Done = new();
    }

    /// <summary>
    /// Kind is compared without regard to case, and any kind other than "encoder" is treated as a
    /// one-unit console item.
    /// </summary>
    private static bool IsEnc((string Module, string Device, string Kind) i) =>
        string.Equals(i.Kind, "encoder", StringComparison.OrdinalIgnoreCase);

    /// <summary>总进度单位数：控制台 1 单位，编码器 2 单位（L/R 各 1）。</summary>
    private static int TotalUnits(Session s) => s.All.Sum(i => IsEnc(i) ? 2 : 1);

    /// <summary>开始自检：新建会话，已完成集合为空，每工位独立。</summary>
    public void Begin(string groupKey, string role, IReadOnlyList<(string Module, string Device, string Kind)> items)
    {
        // ToList copies the caller's items, so later edits to that list do not change the session.
        var s = new Session { Role = role, All = items.ToList() };
        _byGroup[groupKey] = s;
        // Listeners get the new total at once; for example, one console item plus one encoder
        // gives (key, 0, 3).
        ProgressChanged?.Invoke(groupKey, 0, TotalUnits(s));
    }

    /// <summary>该工位是否已开过自检</summary>
    public bool HasSession(string groupKey) => _byGroup.ContainsKey(groupKey);

    /// <summary>补做自检：把"全集"换成新的设备列表。
    /// 已完成集合里属于"设备还在"的项保留；新设备正常待测，
    /// 已移除的旧项不再参与进度/完成判定。无会话时等同常规 Begin。</summary>
    public void BeginPreserving(string groupKey, string role, IReadOnlyList<(string Module, string Device, string Kind)> items)
    {
        // The new list replaces the old one, and done units carry over only while their module and
        // device still appear in it.
        var fresh = new Session { Role = role, All = items.ToList() };
        if (_byGroup.TryGetValue(groupKey, out var prev))
            foreach (var key in prev.Done)
                if (fresh.All.Any(i => i.Module == key.Module && i.Device == key.Device))
                    fresh.Done.Add(key);
        _byGroup[groupKey] = fresh;
        // The count reported here is only the units that carried over, so removed devices no
        // longer add to done or total.
        ProgressChanged?.Invoke(groupKey, fresh.Done.Count, TotalUnits(fresh));
    }

    /// <summary>会话中已完成项快照</summary>
    public IReadOnlyList<(string Module, string Device, string Dir)> DoneSnapshot(string groupKey)
        => _byGroup.TryGetValue(groupKey, out var s) ? s.Done.ToList() : Array.Empty<(string, string, string)>();

    /// <summary>恢复已完成标记。
    /// 仅补录当前会话里确属本工位的项，编码器 key 取 "L"/"R"。</summary>
    public void Restore(string groupKey, IEnumerable<(string Module, string Device, string Dir)> done)
    {
        if (!_byGroup.TryGetValue(groupKey, out var s)) return;
        bool changed = false;
        foreach (var key in done)
        {
            // key = (Module#, Device#, Dir)：Dir 为 "L"/"R"（编码器的方向）或 ""（控制台）
            var item = s.All.FirstOrDefault(i => i.Module == key.Module && i.Device == key.Device);
            // A miss returns the default tuple, whose Device is null; unknown devices are skipped
            // instead of being added.
            if (item.Device == null) continue;
            if (IsEnc(item))
            {
                // An encoder key with any direction other than "L" or "R", including "", marks
                // both directions done.
                if (key.Dir is "L" or "R") changed |= s.Done.Add((key.Module, key.Device, key.Dir));
                else { // 编码器无方向标记 → 两个方向都补齐
                    changed |= s.Done.Add((key.Module, key.Device, "L"));
                    changed |= s.Done.Add((key.Module, key.Device, "R"));
                }
            }
            else if (key.Dir.Length == 0) changed |= s.Done.Add((key.Module, key.Device, ""));
        }
        // The event fires only if at least one unit was new, so restoring an already-done set
        // stays silent.
        if (changed) ProgressChanged?.Invoke(groupKey, s.Done.Count, TotalUnits(s));
    }

    /// <summary>清空该工位的已完成集合。</summary>
    public void Reset(string groupKey)
    {
        if (!_byGroup.TryGetValue(groupKey, out var s)) return;
        s.Done.Clear();
        ProgressChanged?.Invoke(groupKey, 0, TotalUnits(s));
    }

    /// <summary>MarkInput：消费输入事件；返回是否有进度变更。
    /// 编码器：ev = 0/1 → L；2/3 → R；其他（含 -1）→ L 与 R 都记。</summary>
    public bool MarkInput(string groupKey, string module, string device, int ev = -1, bool isEncoder = false)
    {
        if (!_byGroup.TryGetValue(groupKey, out var s)) return false;
        // The device's Kind from the session list decides the handling, not the isEncoder
        // argument.
        var item = s.All.FirstOrDefault(i => i.Module == module && i.Device == device);
        if (item.Device == null) return false;
        bool changed = false;
        // 按设备列表里的 Kind 处理：列为控制台的设备收到编码器输入也只记一次，不多算 L/R 两个单位。
        if (IsEnc(item))
        {
            // With ev 2 only "R" is added; with the default -1 both "L" and "R" are added in one
            // call.
            string[] dirs = ev switch { 0 or 1 => new[] { "L" }, 2 or 3 => new[] { "R" }, _ => new[] { "L", "R" } };
            foreach (var d in dirs) changed |= s.Done.Add((module, device, d));
        }
        else
            changed |= s.Done.Add((module, device, ""));
        // A repeated input returns false and raises no event.
        if (!changed) return false;
        ProgressChanged?.Invoke(groupKey, s.Done.Count, TotalUnits(s));
        return true;
    }

    /// <summary>
    /// A station with no session reports (0, 0).
    /// </summary>
    public (int done, int total) Progress(string groupKey)
        => _byGroup.TryGetValue(groupKey, out var s) ? (s.Done.Count, TotalUnits(s)) : (0, 0);

    /// <summary>单项是否全部动过：控制台 = 任意；编码器 = L 与 R 都动过。</summary>
    public bool IsDone(string groupKey, string module, string device)
    {
        if (!_byGroup.TryGetValue(groupKey, out var s)) return false;
        var item = s.All.FirstOrDefault(i => i.Module == module && i.Device == device);
        if (item.Device == null) return false;
        return !IsEnc(item)
            ? s.Done.Contains((module, device, ""))
            : s.Done.Contains((module, device, "L")) && s.Done.Contains((module, device, "R"));
    }

    /// <summary>编码器单方向是否动过。</summary>
    public bool IsDirDone(string groupKey, string module, string device, string dir)
        => _byGroup.TryGetValue(groupKey, out var s) && s.Done.Contains((module, device, dir));

    /// <summary>
    /// The total must be above zero, so an empty device list never counts as finished.
    /// </summary>
    public bool AllDone(string groupKey)
        => _byGroup.TryGetValue(groupKey, out var s) && s.Done.Count == TotalUnits(s) && TotalUnits(s) > 0;

    /// <summary>未动过项（Module, Device, Kind, Dir）。编码器未动方向各算一项；Dir=""=控制台。</summary>
    public IReadOnlyList<(string Module, string Device, string Kind, string Dir)> Remaining(string groupKey)
    {
        if (!_byGroup.TryGetValue(groupKey, out var s)) return Array.Empty<(string, string, string, string)>();
        var list = new List<(string Module, string Device, string Kind, string Dir)>();
        foreach (var m in s.All)
        {
            if (IsEnc(m))
            {
                // Each direction an encoder has not yet moved is listed on its own, so a
                // half-tested encoder yields one entry.
                if (!s.Done.Contains((m.Module, m.Device, "L"))) list.Add((m.Module, m.Device, m.Kind, "L"));
                if (!s.Done.Contains((m.Module, m.Device, "R"))) list.Add((m.Module, m.Device, m.Kind, "R"));
            }
            else if (!s.Done.Contains((m.Module, m.Device, "")))
                list.Add((m.Module, m.Device, m.Kind, ""));
        }
        return list;
    }

    public void End(string groupKey) => _byGroup.Remove(groupKey);
}
