using PrivaTia.Core.Geometry;

namespace PrivaTia.Core.Cutting;

/// <summary>Decodează o secvență de piese într-un plan de tăiere.</summary>
internal static class LayoutDecoder
{
  /// <summary>
  /// true dacă dim încape pe axa utilă usable (dim&lt;=usable+1e-6),
  /// sau dacă dim este EXACT (1e-6) dimensiunea fizică și axa utilă o cuprinde.
  /// </summary>
  private static bool FitsAxis(double dim, double usable, double physical) =>
      dim <= usable + 1e-6
      || (Math.Abs(dim - physical) <= 1e-6 && usable >= physical - 1e-6);

  /// <summary>Dispatch: ghilotină sau skyline pe baza parametrului tăiere ghilotină.</summary>
  public static List<PackedSheet> Decode(IReadOnlyList<Instance> items, int[] order,
      bool[] rot, double uw, double uh, double physicalLength, double physicalWidth,
      bool guillotine)
  {
    // An empty list is the failure signal in every decoder, so no items or no order yields "no
    // plan" rather than an empty valid plan.
    if (items.Count == 0 || order.Length == 0) return new List<PackedSheet>();
    var sheets = guillotine
        ? DecodeGuillotine(items, order, rot, uw, uh, physicalLength, physicalWidth)
        : DecodeSkyline(items, order, rot, uw, uh, physicalLength, physicalWidth);
    // Stamps the usable size on each sheet because Measure and BiggestFreeRect read Uw and Uh from
    // the sheet, not from parameters.
    foreach (PackedSheet sh in sheets) { sh.Uw = uw; sh.Uh = uh; }
    return sheets;
  }

  /// <summary>
  /// Decodare în funcție de obiectiv:
  ///  - BigRemnant: se aleg orientările pe latura plină (dacă există) și se ia
  ///    candidatul cu cele mai puține plăci dintre piramidă Big-First, decodarea
  ///    cu orientările alese, raftul ghilotină, decodarea cu rotațiile date și
  ///    ghilotina; la egalitate decide ordinea candidaților.
  ///  - MinSheets / MinCut: min(decodarea cerută, ghilotină); la egalitate
  ///    MinCut preferă ghilotina, restul decodarea cerută.
  /// </summary>
  internal static List<PackedSheet> DecodeForGoal(IReadOnlyList<Instance> items,
      int[] order, bool[] rot, double uw, double uh, double physicalLength,
      double physicalWidth, CutParams p)
  {
    if (p.Goal == CutGoal.BigRemnant)
    {
      bool[]? fullSides = FullSideOrientations(items, uw, uh,
          physicalLength, physicalWidth);
      // fullSides, when present, replaces rot for every item. Items it did not score keep false,
      // meaning base orientation, not the requested rotation.
      bool[] boostedRot = fullSides ?? rot;
      var boosted = Decode(items, order, boostedRot, uw, uh,
          physicalLength, physicalWidth, p.Guillotine);
      // With no orientation change the boosted plan is reused instead of decoding the same input
      // twice.
      var plain = fullSides == null
          ? boosted
          : Decode(items, order, rot, uw, uh,
              physicalLength, physicalWidth, p.Guillotine);
      var guillotine = Decode(items, order, rot, uw, uh,
          physicalLength, physicalWidth, true);
      var shelf = DecodeGuillotineShelf(items, order, boostedRot, uw, uh,
          physicalLength, physicalWidth);
      var pyramid = DecodeBigFirstPyramid(items, boostedRot, uw, uh,
          physicalLength, physicalWidth);
      // The tie order is pyramid, boosted, shelf, plain, guillotine. Empty candidates, meaning
      // some item did not fit, are skipped unless all are empty.
      return PickFewestSheets((pyramid, 0), (boosted, 1), (shelf, 2),
          (plain, 3), (guillotine, 4));
    }
    var dec = Decode(items, order, rot, uw, uh, physicalLength, physicalWidth,
        p.Guillotine);
    var guillotinePlan = Decode(items, order, rot, uw, uh, physicalLength, physicalWidth, true);
    // An empty result means failure, so the other decode wins even if it uses more sheets.
    if (guillotinePlan.Count == 0) return dec;
    if (dec.Count == 0) return guillotinePlan;
    if (guillotinePlan.Count < dec.Count) return guillotinePlan;
    if (guillotinePlan.Count > dec.Count) return dec;
    // On equal sheet counts MinCut takes the guillotine plan; the other goals keep the requested
    // decode.
    return p.Goal == CutGoal.MinCut ? guillotinePlan : dec;
  }

  /// <summary>
  /// Plan Big-First: sortează toate piesele după arie desc, apoi după lățime
  /// desc, apoi după index, și le decodează cu skyline.
  /// </summary>
  private static List<PackedSheet> DecodeBigFirstPyramid(IReadOnlyList<Instance> items,
      bool[] rot, double uw, double uh, double physicalLength, double physicalWidth)
  {
    // This ignores the incoming order. The final index comparison makes the sort deterministic for
    // equal keys.
    var ordered = Enumerable.Range(0, items.Count).ToArray();
    Array.Sort(ordered, (a, b) =>
    {
      Instance ia = items[a], ib = items[b];
      double areaA = rot[a] && ia.CanRotate ? ia.H * ia.W : ia.W * ia.H;
      double areaB = rot[b] && ib.CanRotate ? ib.H * ib.W : ib.W * ib.H;
      int r = areaB.CompareTo(areaA);
      if (r != 0) return r;
      double widthA = rot[a] && ia.CanRotate ? ia.H : ia.W;
      r = (rot[b] && ib.CanRotate ? ib.H : ib.W).CompareTo(widthA);
      if (r != 0) return r;
      return a.CompareTo(b);
    });
    return Decode(items, ordered, rot, uw, uh,
        physicalLength, physicalWidth,
        guillotine: false);
  }

  /// <summary>
  /// Alege candidatul nevid cu cele mai puține plăci; la egalitate câștigă
  /// candidatul cu numărul de ordine mai mic.
  /// </summary>
  private static List<PackedSheet> PickFewestSheets(
      params (List<PackedSheet> sheets, int order)[] candidates)
  {
    // If every candidate is empty, the first candidate's empty list is returned. Comparing the
    // first candidate with itself never replaces it.
    var best = candidates[0];
    foreach (var c in candidates)
      if (c.sheets.Count != 0 &&
          (best.sheets.Count == 0 || c.sheets.Count < best.sheets.Count
           || (c.sheets.Count == best.sheets.Count && c.order < best.order)))
        best = c;
    return best.sheets;
  }

  /// <summary>
  /// Orientările "pe latura plină": pentru fiecare piesă, dacă ambele orientări
  /// încap, alege orientarea cu scor maxim:
  /// +8 h≈pw, +4 w≈pl, +2 h≥½pw, +1 h&gt;w; la egalitate rămâne orientarea de bază.
  /// null dacă nu se modifică nimic.
  /// </summary>
  private static bool[]? FullSideOrientations(IReadOnlyList<Instance> items,
      double uw, double uh, double physicalLength, double physicalWidth)
  {
    // The weights make a full-width height (8) outrank every other criterion combined (4+2+1).
    // Example on a 2800×2070 sheet: a 600×2070 part scores 8+0+2+1=11 upright and 0 rotated, so it
    // stays upright.
    int Score(double w, double h, double pl, double pw) =>
        (Math.Abs(h - pw) <= 1e-6 ? 8 : 0)
        + (Math.Abs(w - pl) <= 1e-6 ? 4 : 0)
        + (h >= 0.5 * pw ? 2 : 0)
        + (h > w ? 1 : 0);
    bool[]? fullSides = null;
    for (int i = 0; i < items.Count; i++)
    {
      Instance inst = items[i];
      bool BaseFits() => FitsAxis(inst.W, uw, physicalLength)
                      && FitsAxis(inst.H, uh, physicalWidth);
      bool RotFits() => inst.CanRotate
                     && FitsAxis(inst.H, uw, physicalLength)
                     && FitsAxis(inst.W, uh, physicalWidth);
      // Only parts that fit both ways get a choice; the others keep false in fullSides.
      if (BaseFits() && RotFits())
      {
        int a = Score(inst.W, inst.H, physicalLength, physicalWidth);
        int b = Score(inst.H, inst.W, physicalLength, physicalWidth);
        if (b != a)
        {
          // Allocated lazily, so a null result means no part's score differed between
          // orientations.
          fullSides ??= new bool[items.Count];
          fullSides[i] = b > a;
        }
      }
    }
    return fullSides;
  }

  // Măsurători pe layout

  /// <summary>
  /// Evaluează un layout deja decodat: aria pieselor, tăierile comune,
  /// cel mai mare dreptunghi liber și numărul de piese cu H &gt; W.
  /// </summary>
  public static Fitness Measure(List<PackedSheet> sheets, bool withCut = false, bool withBig = false)
  {
    double area = 0, cut = 0;
    foreach (PackedSheet s in sheets)
    {
      // Uses AllowArea per part, not W×H, so the area reflects whatever that property defines.
      foreach (PackedPart p in s.Parts) area += p.AllowArea;
      if (withCut) cut += SharedCut(s);
    }
    double big = 0;
    int stand = 0;
    if (withBig)
      foreach (PackedSheet s in sheets)
      {
        // The largest free rectangle over all sheets, not a sum.
        big = Math.Max(big, BiggestFreeRect(s));
        foreach (PackedPart p in s.Parts)
          if (p.H > p.W) stand++;   // piese cu H > W
      }
    return new Fitness(sheets.Count, area, cut, big, stand);
  }

  /// <summary>
  /// Cel mai mare dreptunghi util rămas pe o placă
  /// (scădere progresivă a sloturilor + unirea dreptunghiurilor libere).
  /// </summary>
  private static double BiggestFreeRect(PackedSheet sheet)
  {
    double uw = sheet.Uw, uh = sheet.Uh;
    // Sloturile pieselor, ordonate după y, apoi x.
    List<Rect> slots = sheet.Parts
        .Select(p => p.Slot)
        .OrderBy(r => r.Y).ThenBy(r => r.X)
        .ToList();
    // Starts with the whole usable area. Each slot then splits every free rectangle it touches.
    List<Rect> free = new() { new Rect(0, 0, uw, uh) };
    foreach (Rect s in slots)
    {
      var newFree = new List<Rect>();
      foreach (Rect f in free)
      {
        if (!RectMath.Intersects(f, s)) { newFree.Add(f); continue; }
        double ix1 = Math.Max(f.X, s.X), ix2 = Math.Min(f.X + f.W, s.X + s.W);
        // Left and right strips keep the full height of f. Strips above and below are limited to
        // the x-overlap, so the resulting free rectangles may overlap each other. That is
        // harmless, since only the maximum area is taken.
        if (s.X > f.X + 1e-6) newFree.Add(new Rect(f.X, f.Y, s.X - f.X, f.H));
        if (s.X + s.W < f.X + f.W - 1e-6)
          newFree.Add(new Rect(s.X + s.W, f.Y, (f.X + f.W) - (s.X + s.W), f.H));
        if (ix2 > ix1 + 1e-6)
        {
          if (s.Y > f.Y + 1e-6)
            newFree.Add(new Rect(ix1, f.Y, ix2 - ix1, s.Y - f.Y));
          if (s.Y + s.H < f.Y + f.H - 1e-6)
            newFree.Add(new Rect(ix1, s.Y + s.H, ix2 - ix1, (f.Y + f.H) - (s.Y + s.H)));
        }
      }
      free = newFree;
    }
    // Merging joins only neighbours with exactly matching edges, so fragments split by the
    // subtraction can count as one larger rectangle.
    free = MergeFree(free);
    double best = 0;
    foreach (Rect r in free) best = Math.Max(best, r.W * r.H);
    return best;
  }

  private static List<Rect> MergeFree(List<Rect> rects)
  {
    var list = new List<Rect>(rects);
    bool changed = true;
    int iter = 0;
    // The scan restarts after every single merge and stops after 20 merges, so a result with many
    // fragments may still contain mergeable pairs.
    while (changed && iter++ < 20)
    {
      changed = false;
      for (int i = 0; i < list.Count && !changed; i++)
        for (int j = i + 1; j < list.Count && !changed; j++)
        {
          Rect a = list[i], b = list[j];
          // A horizontal join needs equal Y and equal height. A vertical join below needs equal X
          // and equal width.
          if (Math.Abs(a.Y - b.Y) <= 1e-6 && Math.Abs(a.H - b.H) <= 1e-6)
          {
            if (Math.Abs(a.X + a.W - b.X) <= 1e-6 || Math.Abs(b.X + b.W - a.X) <= 1e-6)
            {
              double nx = Math.Min(a.X, b.X);
              list[i] = new Rect(nx, a.Y, Math.Max(a.X + a.W, b.X + b.W) - nx, a.H);
              list.RemoveAt(j);
              changed = true;
            }
          }
          if (!changed && Math.Abs(a.X - b.X) <= 1e-6 && Math.Abs(a.W - b.W) <= 1e-6)
          {
            if (Math.Abs(a.Y + a.H - b.Y) <= 1e-6 || Math.Abs(b.Y + b.H - a.Y) <= 1e-6)
            {
              double ny = Math.Min(a.Y, b.Y);
              list[i] = new Rect(a.X, ny, a.W, Math.Max(a.Y + a.H, b.Y + b.H) - ny);
              list.RemoveAt(j);
              changed = true;
            }
          }
        }
    }
    return list;
  }

  /// <summary>Tăieri comune între sloturi adiacente.</summary>
  internal static double SharedCut(PackedSheet sheet)
  {
    double total = 0;
    var parts = sheet.Parts;
    for (int i = 0; i < parts.Count; i++)
      for (int j = i + 1; j < parts.Count; j++)
      {
        Rect slot1 = parts[i].Slot, slot2 = parts[j].Slot;
        // Two slots sharing a vertical edge add the length of their y-overlap. Example: x ranges
        // 0–500 and 500–900 with y ranges 0–300 and 100–400 add 200.
        if (Math.Abs(slot1.Right - slot2.X) <= 1e-6 || Math.Abs(slot2.Right - slot1.X) <= 1e-6)
        {
          double y1 = Math.Max(slot1.Y, slot2.Y);
          double y2 = Math.Min(slot1.Y + slot1.H, slot2.Y + slot2.H);
          if (y2 > y1 + 1e-6) total += y2 - y1;
        }
        // The horizontal-edge case adds the x-overlap. Every pair is checked once, so each shared
        // edge counts once.
        if (Math.Abs(slot1.Y + slot1.H - slot2.Y) <= 1e-6
            || Math.Abs(slot2.Y + slot2.H - slot1.Y) <= 1e-6)
        {
          double x1 = Math.Max(slot1.X, slot2.X);
          double x2 = Math.Min(slot1.X + slot1.W, slot2.X + slot2.W);
          if (x2 > x1 + 1e-6) total += x2 - x1;
        }
      }
    return total;
  }

  // ════ Decoder skyline (implicit) ════

  private static List<PackedSheet> DecodeSkyline(IReadOnlyList<Instance> items, int[] order,
      bool[] rot, double uw, double uh, double physicalLength, double physicalWidth)
  {
    var sheets = new List<PackedSheet>();
    foreach (int idx in order)
    {
      Instance inst = items[idx];
      bool placed = false;
      bool wantRot = rot[idx] && inst.CanRotate;
      // The preferred orientation is tried first and the other one is the fallback. A
      // non-rotatable part skips the rotated entry.
      bool[] orders = wantRot ? new[] { true, false } : new[] { false, true };

      foreach (bool orient in orders)
      {
        if (orient && !inst.CanRotate) continue;
        (double w, double h) = orient ? (inst.H, inst.W) : (inst.W, inst.H);
        if (!FitsAxis(w, uw, physicalLength) || !FitsAxis(h, uh, physicalWidth))
          continue;

        // Existing sheets are tried first-fit in creation order; a new sheet opens only when none
        // takes the part in this orientation.
        foreach (PackedSheet sheet in sheets)
          if (TryPlaceSkyline(sheet, inst, orient, w, h, uw, uh))
          { placed = true; break; }

        if (!placed)
        {
          var fresh = new PackedSheet();
          if (TryPlaceSkyline(fresh, inst, orient, w, h, uw, uh))
          { placed = true; sheets.Add(fresh); }
        }
        if (placed) break;
      }
      // One unplaceable part fails the whole decode with an empty list.
      if (!placed) return new List<PackedSheet>();
    }
    return sheets;
  }

  /// <summary>
  /// Plasare skyline: pentru fiecare început de segment x se calculează nivelul
  /// maxim sub lățimea piesei; se alege poziția cea mai joasă, apoi cea mai din stânga.
  /// </summary>
  private static bool TryPlaceSkyline(PackedSheet sheet, Instance inst, bool orient,
      double w, double h, double uw, double uh)
  {
    // The slot is the part plus HalfGap on each side, clamped to the usable size. A part that
    // fills the axis therefore loses its gap instead of being rejected.
    double pw = Math.Min(w + inst.HalfGap * 2, uw);
    double ph = Math.Min(h + inst.HalfGap * 2, uh);

    // The first part on a sheet goes to the origin without a bounds check; the caller has already
    // checked FitsAxis.
    if (sheet.Parts.Count == 0)
    {
      Add(sheet, inst, orient, w, h, uw, uh, 0, 0);
      return true;
    }

    List<(double vx, double vy, double vw)> seg = Skyline(sheet, uw);
    (double x, double y)? best = null;

    // Only left ends of skyline segments are candidate x positions.
    foreach ((double xt, double _, double _) in seg)
    {
      if (xt + pw > uw + 1e-6) continue;
      double yt = 0;
      // The part rests on the highest segment that overlaps [xt, xt+pw).
      foreach ((double vx, double vy, double vw) in seg)
        if (vx + vw > xt + 1e-6 && vx < xt + pw - 1e-6)
          yt = Math.Max(yt, vy);
      if (yt + ph > uh + 1e-6) continue;
      // Lowest y wins; for equal y, the smaller x wins.
      if (best == null || yt < best.Value.y - 1e-6
          || (Math.Abs(yt - best.Value.y) <= 1e-6 && xt < best.Value.x - 1e-6))
        best = (xt, yt);
    }

    if (best == null) return false;
    Add(sheet, inst, orient, w, h, uw, uh, best.Value.x, best.Value.y);
    return true;
  }

  /// <summary>
  /// Profilul skyline pe [0, uw]: segmente (x, nivel, lățime), cu segmentele
  /// vecine de același nivel unite.
  /// </summary>
  private static List<(double vx, double vy, double vw)> Skyline(PackedSheet sheet, double uw)
  {
    var pieces = new List<(double s, double e, double sh)>();
    foreach (PackedPart p in sheet.Parts)
      pieces.Add((p.Sx, p.Sx + p.Sw, p.Sy + p.Sh));

    // Puncte de eveniment = extremitățile sloturilor, limitate la [0, uw],
    // apoi sortate și deduplicate.
    var xs = new List<double> { 0, uw };
    foreach ((double s, double e, double _) in pieces)
    {
      xs.Add(Math.Clamp(s, 0, uw));
      xs.Add(Math.Clamp(e, 0, uw));
    }
    xs.Sort();
    var evs = new List<double>();
    foreach (double x in xs)
      if (evs.Count == 0 || x - evs[^1] > 1e-6) evs.Add(x);

    var raw = new List<(double vx, double vy, double vw)>();
    for (int i = 0; i + 1 < evs.Count; i++)
    {
      double lo = evs[i], hi = evs[i + 1];
      if (hi - lo <= 1e-6) continue;
      // The level of each interval is sampled at its midpoint, so slots that merely touch an
      // endpoint do not raise it.
      double mid = (lo + hi) / 2;
      double lvl = 0;
      foreach ((double s, double e, double sh) in pieces)
        if (s <= mid + 1e-6 && e >= mid - 1e-6) lvl = Math.Max(lvl, sh);
      // Neighbouring intervals with the same level are merged, which reduces the candidate x
      // positions.
      if (raw.Count > 0 && Math.Abs(raw[^1].vy - lvl) <= 1e-6
          && Math.Abs(raw[^1].vx + raw[^1].vw - lo) <= 1e-6)
        raw[^1] = (raw[^1].vx, raw[^1].vy, raw[^1].vw + (hi - lo));
      else
        raw.Add((lo, lvl, hi - lo));
    }
    return raw;
  }

  // ════ Decoder ghilotină (benzi orizontale) ════

  private sealed class Band
  {
    /// <summary>
    /// BaseY is the band's bottom, and Height is fixed by the band's first part. Cursor is the next
    /// free x and Items the number of parts in the band.
    /// </summary>
    public double BaseY;
    public double Height;
    public double Cursor;
    public int Items;
  }

  private sealed class GSheet : PackedSheet
  {
    public List<Band> Bands = new();
  }

  private static List<PackedSheet> DecodeGuillotine(IReadOnlyList<Instance> items,
      int[] order, bool[] rot, double uw, double uh, double physicalLength, double physicalWidth)
  {
    var sheets = new List<GSheet>();
    foreach (int idx in order)
    {
      Instance inst = items[idx];
      bool placed = false;
      bool wantRot = rot[idx] && inst.CanRotate;
      bool[] orders = wantRot ? new[] { true, false } : new[] { false, true };

      foreach (bool orient in orders)
      {
        if (orient && !inst.CanRotate) continue;
        (double w, double h) = orient ? (inst.H, inst.W) : (inst.W, inst.H);
        if (!FitsAxis(w, uw, physicalLength) || !FitsAxis(h, uh, physicalWidth))
          continue;

        foreach (GSheet sheet in sheets)
          if (TryPlaceBand(sheet, inst, orient, w, h, uw, uh))
          { placed = true; break; }

        if (!placed)
        {
          var fresh = new GSheet();
          if (TryPlaceBand(fresh, inst, orient, w, h, uw, uh))
          { placed = true; sheets.Add(fresh); }
        }
        if (placed) break;
      }
      if (!placed) return new List<PackedSheet>();
    }

    var result = new List<PackedSheet>(sheets.Count);
    foreach (GSheet s in sheets)
    {
      // Tăieri = len(Bands)-1 + Σ (items_b - 1)
      int cuts = Math.Max(0, s.Bands.Count - 1);
      foreach (Band b in s.Bands) cuts += Math.Max(0, b.Items - 1);
      s.CutCount = cuts;
      result.Add(s);
    }
    return result;
  }

  /// <summary>
  /// Decodare ghilotină pe rafturi: piesele se sortează după lățime desc,
  /// apoi înălțime desc, apoi index, și se pun în banda cea mai joasă care le cuprinde.
  /// </summary>
  private static List<PackedSheet> DecodeGuillotineShelf(IReadOnlyList<Instance> items,
      int[] order, bool[] rot, double uw, double uh, double physicalLength, double physicalWidth)
  {
    // This sorts a copy so the caller's order array is left unchanged.
    int[] ordered = (int[])order.Clone();
    Array.Sort(ordered, (a, b) =>
    {
      double wa = rot[a] && items[a].CanRotate ? items[a].H : items[a].W;
      double wb = rot[b] && items[b].CanRotate ? items[b].H : items[b].W;
      double ha = rot[a] && items[a].CanRotate ? items[a].W : items[a].H;
      double hb = rot[b] && items[b].CanRotate ? items[b].W : items[b].H;
      int r = wb.CompareTo(wa);
      if (r != 0) return r;
      r = hb.CompareTo(ha);
      if (r == 0) return a.CompareTo(b);
      return r;
    });
    var sheets = new List<GSheet>();
    foreach (int idx in ordered)
    {
      Instance inst = items[idx];
      bool placed = false;
      bool wantRot = rot[idx] && inst.CanRotate;
      bool[] orders = wantRot ? new[] { true, false } : new[] { false, true };

      foreach (bool orient in orders)
      {
        if (orient && !inst.CanRotate) continue;
        (double w, double h) = orient ? (inst.H, inst.W) : (inst.W, inst.H);
        if (!FitsAxis(w, uw, physicalLength) || !FitsAxis(h, uh, physicalWidth))
          continue;

        foreach (GSheet sheet in sheets)
          if (TryPlaceShelfBand(sheet, inst, orient, w, h, uw, uh))
          { placed = true; break; }

        if (!placed)
        {
          var fresh = new GSheet();
          if (TryPlaceShelfBand(fresh, inst, orient, w, h, uw, uh))
          { placed = true; sheets.Add(fresh); }
        }
        if (placed) break;
      }
      if (!placed) return new List<PackedSheet>();
    }

    var result = new List<PackedSheet>(sheets.Count);
    foreach (GSheet s in sheets)
    {
      int cuts = Math.Max(0, s.Bands.Count - 1);
      foreach (Band b in s.Bands) cuts += Math.Max(0, b.Items - 1);
      s.CutCount = cuts;
      s.Uw = uw;
      s.Uh = uh;
      result.Add(s);
    }
    return result;
  }

  private static bool TryPlaceShelfBand(GSheet g, Instance inst, bool orient, double w, double h,
      double uw, double uh)
  {
    double pw = Math.Min(w + inst.HalfGap * 2, uw);
    double ph = Math.Min(h + inst.HalfGap * 2, uh);
    if (pw > uw + 1e-6 || ph > uh + 1e-6) return false;

    // best-fit: banda cea mai joasă în care încape piesa
    Band? best = null;
    foreach (Band b in g.Bands)
      if (ph <= b.Height + 1e-6 && b.Cursor + pw <= uw + 1e-6
          && (best == null || b.Height < best.Height))
        best = b;

    if (best != null)
    {
      Add(g, inst, orient, w, h, uw, uh, best.Cursor, best.BaseY);
      best.Cursor += pw;
      best.Items++;
      return true;
    }

    // bandă nouă deasupra celor existente
    double bandTop = 0;
    // A new band starts on top of the tallest existing band top, and its height is this part's
    // slot height.
    foreach (Band b in g.Bands) bandTop = Math.Max(bandTop, b.BaseY + b.Height);
    if (bandTop + ph <= uh + 1e-6)
    {
      var nb = new Band { BaseY = bandTop, Height = ph, Cursor = 0, Items = 1 };
      Add(g, inst, orient, w, h, uw, uh, 0, bandTop);
      nb.Cursor = pw;
      g.Bands.Add(nb);
      return true;
    }
    return false;
  }

  /// <summary>Plasare first-fit în benzi; altfel deschide o bandă nouă.</summary>
  private static bool TryPlaceBand(GSheet g, Instance inst, bool orient, double w, double h,
      double uw, double uh)
  {
    double pw = Math.Min(w + inst.HalfGap * 2, uw);
    double ph = Math.Min(h + inst.HalfGap * 2, uh);
    if (pw > uw + 1e-6 || ph > uh + 1e-6) return false;

    if (g.Bands.Count == 0)
    {
      var band0 = new Band { BaseY = 0, Height = ph, Cursor = 0, Items = 1 };
      Add(g, inst, orient, w, h, uw, uh, 0, 0);
      band0.Cursor = pw;
      g.Bands.Add(band0);
      return true;
    }
    // First-fit: the first band in creation order that is tall enough and has room wins, even if
    // it is much taller than the part.
    foreach (Band b in g.Bands)
      if (ph <= b.Height + 1e-6 && b.Cursor + pw <= uw + 1e-6)
      {
        Add(g, inst, orient, w, h, uw, uh, b.Cursor, b.BaseY);
        b.Cursor += pw;
        b.Items++;
        return true;
      }
    double bandTop = 0;
    foreach (Band b in g.Bands) bandTop = Math.Max(bandTop, b.BaseY + b.Height);
    if (bandTop + ph <= uh + 1e-6)
    {
      var newBand = new Band { BaseY = bandTop, Height = ph, Cursor = 0, Items = 1 };
      Add(g, inst, orient, w, h, uw, uh, 0, bandTop);
      newBand.Cursor = pw;
      g.Bands.Add(newBand);
      return true;
    }
    return false;
  }

  /// <summary>Adaugă o piesă (w, h orientate) în slotul de la (sx,sy) pe placă.</summary>
  private static void Add(PackedSheet sheet, Instance inst, bool orient, double w, double h,
      double uw, double uh, double sx, double sy)
  {
    double pw = Math.Min(w + inst.HalfGap * 2, uw);
    double ph = Math.Min(h + inst.HalfGap * 2, uh);
    sheet.Parts.Add(new PackedPart
    {
      Inst = inst, Rot = orient,
      Sx = sx, Sy = sy, Sw = pw, Sh = ph,
      W = w, H = h,
      X = Math.Clamp(sx + inst.HalfGap, 0, Math.Max(0, uw - w)),
      Y = Math.Clamp(sy + inst.HalfGap, 0, Math.Max(0, uh - h))
    });
  }
}
