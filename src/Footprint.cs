/*
 * Widens a placed item's footprint grid to a requested column count by cloning its last column of
 * footprint tiles, re-centring all tiles and rebuilding the item's coordinate-to-tile pair list.
 * StretchStored handles storage items: it first re-reads each tile's coordinates from its "[x,y]"
 * name via TileCoords, then writes the pairs straight into the native list through
 * WriteStoredPairs and records the new size. Stretch handles grid items, runs once per root
 * because of a marker child, and passes its pairs to MkIIIVisual.WritePairs. Both methods log and
 * swallow any exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Tiles;
using MixingStationMkIII.Model;
using UnityEngine;

namespace MixingStationMkIII;

internal static class Footprint
{
    private const string Marker = "SM Footprint";
    /// <summary>
    /// Tile X/Y are overwritten from their names before sizing, so cols and rows come from the
    /// names wherever they parse. Nothing changes when there is no StoredItem, no tile, no tile at
    /// [0,0] or [1,0], or the grid already has at least width columns.
    /// </summary>
    public static void StretchStored(GameObject root, int width, string what)
    {
        try
        {
            var stored = root.GetComponent<StoredItem>();
            var tiles = root.GetComponentsInChildren<FootprintTile>(true).ToList();
            if (stored == null || tiles.Count == 0) return;
            foreach (var t in tiles)
            {
                var (xn, yn) = TileCoords(t);
                t.X = xn; t.Y = yn;
            }
            int cols = tiles.Max(t => t.X) + 1, rows = tiles.Max(t => t.Y) + 1;
            if (T(0, 0) == null || T(1, 0) == null || width <= cols) return;
            // The column spacing is taken from the first two tiles of row 0 and reused for every
            // new column.
            var step = T(1, 0).transform.localPosition - T(0, 0).transform.localPosition;
            for (int col = cols; col < width; col++)
                for (int row = 0; row < rows; row++)
                {
                    var src = T(cols - 1, row);
                    if (src == null) continue;
                    // Each new tile copies the last existing tile of its row and is placed at that
                    // row's column-0 position plus col steps, so with cols 2 and width 4 the
                    // copies sit 2 and 3 steps from column 0.
                    var tile = GameObject.Instantiate(src.gameObject, src.transform.parent);
                    tile.name = $"[{col},{row}]";
                    tile.transform.localPosition = T(0, row).transform.localPosition + step * col;
                    var ftile = tile.GetComponent<FootprintTile>();
                    ftile.X = col; ftile.Y = row;
                    tiles.Add(ftile);
                }
            // Moves every tile back by half the added width so the grid stays centred; for cols 2
            // and width 4 each tile moves back one full step.
            var centre = step * ((width - cols) * 0.5f);
            foreach (var t in tiles) t.transform.localPosition -= centre;
            // Pairs are written in row-major order, Y first and then X.
            WriteStoredPairs(stored._coordinateFootprintTilePairs,
                tiles.OrderBy(t => t.Y).ThenBy(t => t.X).ToList());
            FootprintTile T(int x, int y) => tiles.FirstOrDefault(t => t.X == x && t.Y == y);
            // The stored size becomes width columns by the original row count.
            stored._footprintX = width; stored._footprintY = rows;
        }
        catch (Exception e) { Mod.Log.Error($"{what} shelf footprint failed: {e}"); }
    }

    // struct offsets: FieldInfo offsets are relative to the object header
    // *including* vtable/monitor, not to the unboxed value storage, so two
    // pointers are subtracted; the value size accounts for alignment padding
    private static unsafe void WriteStoredPairs(
        Il2CppSystem.Collections.Generic.List<CoordinateStorageFootprintTilePair> pairs,
        List<FootprintTile> tiles)
    {
        if (pairs == null) throw new InvalidOperationException("stored footprint list missing");
        var coords = tiles.Select(t => new Coordinate(t.X, t.Y)).ToList();
        nint structClass = Il2CppClassPointerStore<CoordinateStorageFootprintTilePair>.NativeClassPtr;
        uint align = 0;
        int size = IL2CPP.il2cpp_class_value_size(structClass, ref align);
        int pad = IntPtr.Size * 2;
        int cOff = (int)IL2CPP.il2cpp_field_get_offset(
            IL2CPP.il2cpp_class_get_field_from_name(structClass, "coord")) - pad;
        int tOff = (int)IL2CPP.il2cpp_field_get_offset(
            IL2CPP.il2cpp_class_get_field_from_name(structClass, "tile")) - pad;
        if (size <= 0 || cOff < 0 || tOff < 0)
            throw new InvalidOperationException($"unexpected struct layout ({size}, {cOff}, {tOff})");
        // Clearing and then raising Capacity makes the backing array hold at least tiles.Count
        // slots before it is read raw below.
        pairs.Clear();
        if (pairs.Capacity < tiles.Count) pairs.Capacity = tiles.Count;
        nint listObj = pairs.Pointer;
        nint listClass = IL2CPP.il2cpp_object_get_class(listObj);
        int itemsOff = (int)IL2CPP.il2cpp_field_get_offset(
            IL2CPP.il2cpp_class_get_field_from_name(listClass, "_items"));
        int countOff = (int)IL2CPP.il2cpp_field_get_offset(
            IL2CPP.il2cpp_class_get_field_from_name(listClass, "_size"));
        // The backing array is reached through the offsets of the list class's _items and _size
        // fields, and _size is set only after every element has been written.
        nint array = *(nint*)(listObj + itemsOff);
        if (array == IntPtr.Zero || (long)IL2CPP.il2cpp_array_length(array) < tiles.Count)
            throw new InvalidOperationException("stored footprint array too small");
        // Element data starts after the IL2CPP array header of four pointer-sized fields, and
        // element i lies i struct sizes in; with a 16-byte struct, element 2 starts 32 bytes in.
        byte* data = (byte*)(array + IntPtr.Size * 4);
        for (int i = 0; i < tiles.Count; i++)
        {
            byte* elem = data + (nint)i * size;
            // Each reference is stored through the GC write barrier so the collector registers it
            // as held by the array.
            IL2CPP.il2cpp_gc_wbarrier_set_field(array, (nint)(elem + cOff), coords[i].Pointer);
            IL2CPP.il2cpp_gc_wbarrier_set_field(array, (nint)(elem + tOff), tiles[i].Pointer);
        }
        *(int*)(listObj + countOff) = tiles.Count;
        // Keeps the coordinate wrappers reachable until all their pointers are written.
        GC.KeepAlive(coords);
    }

    // grid items footprint from their component list; one tile per child
    public static void Stretch(GameObject root, int width, string what)
    {
        // The marker is added before any work, so a root that returned early or failed is not
        // processed again.
        if (root == null || root.transform.Find(Marker) != null) return;
        new GameObject(Marker).transform.SetParent(root.transform, false);
        try
        {
            var grid = root.GetComponent<GridItem>();
            var tiles = root.GetComponentsInChildren<FootprintTile>(true).ToList();
            if (grid == null || tiles.Count == 0) return;
            int cols = tiles.Max(t => t.X) + 1, rows = tiles.Max(t => t.Y) + 1;
            if (T(0, 0) == null || T(1, 0) == null || width <= cols) return;
            var step = T(1, 0).transform.localPosition - T(0, 0).transform.localPosition;
            var extra = new List<FootprintTile>();
            // copy from the last column per row
            for (int col = cols; col < width; col++)
                for (int row = 0; row < rows; row++)
                {
                    var src = T(cols - 1, row);
                    if (src == null) continue;
                    var tile = GameObject.Instantiate(src.gameObject, src.transform.parent);
                    tile.name = $"[{col},{row}]";
                    tile.transform.localPosition = T(0, row).transform.localPosition + step * col;
                    var ftile = tile.GetComponent<FootprintTile>();
                    ftile.X = col; ftile.Y = row;
                    extra.Add(ftile);
                }
            // New tiles are gathered apart and appended after the loop, so T only finds original
            // tiles while copying.
            tiles.AddRange(extra);
            var centre = step * ((width - cols) * 0.5f);
            foreach (var t in tiles) t.transform.localPosition -= centre;
            // Unlike StretchStored, coordinates here are the tiles' X/Y as they stand.
            MkIIIVisual.WritePairs(grid.CoordinateFootprintTilePairs,
                tiles.OrderBy(t => t.Y).ThenBy(t => t.X).ToList());
            FootprintTile T(int x, int y) => tiles.FirstOrDefault(t => t.X == x && t.Y == y);
        }
        catch (Exception e) { Mod.Log.Error($"{what} footprint failed: {e}"); }
    }

    // authored [x,y] names back to grid coordinates; falls back to X/Y
    internal static (int x, int y) TileCoords(FootprintTile t)
    {
        // Trim strips brackets only at the ends, so "[3,1]" yields (3,1), while a name like "Tile"
        // gives one part and keeps the current X and Y.
        var parts = t.name.Trim('[', ']').Split(',');
        return parts.Length == 2 && int.TryParse(parts[0], out var x) && int.TryParse(parts[1], out var y)
            ? (x, y)
            : (t.X, t.Y);
    }
}
