/*
 * Builds procedural product meshes from grids of points. Lathe, Pouch and Ribbon each supply a
 * function from (column, row) to position and UV. Grid turns that function into vertices, two
 * triangles per cell, recalculated normals and tangents.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZabkowySklep;

static class ProductGeometry
{
    /// <summary>
    /// Profile x is the height and y is the radius. Columns sweep the angle from -π to π, so 20
    /// sides give 21 columns. The first and last columns coincide, which is why joinNormals
    /// averages them.
    /// </summary>
    internal static Mesh Lathe(string name, Vector2[] profile, int sides = 20)
    {
        return Grid(name, sides + 1, profile.Length, (column, row) =>
        {
            var x = (float)column / sides;
            var angle = (x - .5f) * 2 * Mathf.PI;
            var item = profile[row];
            return (new Vector3(Mathf.Cos(angle) * item.y, item.x, -Mathf.Sin(angle) * item.y), new Vector2(1 - x, item.x));
        }, joinNormals: true);
    }

    internal static Mesh Pouch(string name, bool standing)
    {
        var heights = new[] { 0, .035f, .085f, .18f, .31f, .49f, .67f, .82f, .91f, .968f, 1 };
        var halfDepth = new[] { .08f, .1f, .14f, .66f, .97f, 1, .92f, .67f, .2f, .09f, .07f };
        var halfWidth = new[] { .91f, .97f, .94f, .9f, .94f, .99f, 1, .91f, .88f, .95f, .93f };
        // The 25 columns wrap around the pouch. Columns 0 to 11 run lateral from 1 toward -1 on
        // the negative-x face, and columns 12 to 24 run back on the positive face. Body is zero at
        // lateral ±1, so the faces meet: column 12 sits at z = -halfWidth and columns 0 and 24 at
        // z = +halfWidth.
        return Grid(name, 25, heights.Length, (column, row) =>
        {
            var side = column >= 12;
            var t = side ? (column - 12) / 12f : (12 - column) / 12f;
            var lateral = 2 * t - 1;
            var height = heights[row];
            var body = Mathf.Pow(Mathf.Max(0, 1 - lateral * lateral), .62f);
            // Flatter, half-turn-period ridges give the sheet multiple readable wrinkles. The
            // third harmonic adds asymmetry without making the slab-sided seams look cylindrical.
            var ripple = 1 + .085f * Mathf.Sin(16 * lateral + 19 * height) + .035f * Mathf.Cos(28 * lateral - 31 * height);
            var depth = body * halfDepth[row] * ripple;
            // A standing pouch widens its bottom rows toward a flat base. The weight 1 -
            // 3.9·height is 1 at row 0 and about 0.30 at row 3 (height .18).
            if (standing && row < 4) depth = Mathf.Lerp(depth, body * .8f, 1 - height * 3.9f);
            // Only the first and last rows are jittered, by up to .009, for an uneven edge. The UV
            // keeps the unjittered height.
            if (row == 0 || row == heights.Length - 1) height += Mathf.Sin(lateral * 10 + row) * .009f;
            return (new Vector3((side ? 1 : -1) * depth, height, halfWidth[row] * lateral), new Vector2(column / 24f, heights[row]));
        }, true);
    }

    internal static Mesh Ribbon(string name, int steps, Func<float, Vector3> path, Vector3 halfWidth)
    {
        return Grid(name, 2, steps + 1, (column, row) =>
        {
            var t = (float)row / steps;
            return (path(t) + (column == 0 ? -halfWidth : halfWidth), new Vector2(column, t));
        }, doubleSided: true);
    }

    internal static Mesh WaffleCone()
    {
        return Lathe("Waffle cone", new[] { new Vector2(0, .018f), new Vector2(1, .5f) }, 16);
    }

    /// <summary>
    /// Vertex index is row * columns + column. A double-sided mesh stores a copy of every vertex in
    /// the second half with the opposite winding, so each face gets its own normals. For example, 2
    /// columns by 3 rows give 6 vertices, 2 cells and 12 indices, or 12 vertices and 24 indices
    /// when double-sided.
    /// </summary>
    static Mesh Grid(string name, int columns, int rows, Func<int, int, (Vector3 Position, Vector2 UV)> point, bool reverse = false, bool doubleSided = false, bool joinNormals = false)
    {
        var vertices = new Vector3[doubleSided ? 2 * columns * rows : columns * rows];
        var uvs = new Vector2[vertices.Length];
        var triangles = new List<int>((columns - 1) * (rows - 1) * (doubleSided ? 12 : 6));
        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                var index = row * columns + column;
                (vertices[index], uvs[index]) = point(column, row);
                if (doubleSided)
                {
                    vertices[index + columns * rows] = vertices[index];
                    uvs[index + columns * rows] = uvs[index];
                }
                if (row == rows - 1 || column == columns - 1) continue;
                AddQuad(triangles, index, index + 1, index + columns, index + columns + 1, reverse);
                if (doubleSided) AddQuad(triangles, index + columns * rows, index + columns * rows + 1, index + columns * rows + columns,
                    index + columns * rows + columns + 1, !reverse);
            }
        }
        var mesh = new Mesh { name = name, vertices = vertices, uv = uvs, triangles = triangles.ToArray() };
        mesh.RecalculateNormals();
        if (joinNormals)
        {
            var normals = mesh.normals;
            for (var row = 0; row < rows; row++)
            {
                var first = row * columns;
                var last = first + columns - 1;
                normals[first] = normals[last] = (normals[first] + normals[last]).normalized;
            }
            mesh.normals = normals;
        }
        mesh.RecalculateTangents();
        return mesh;
    }

    /// <summary>
    /// a is the cell's corner, b the next column, c the next row and d the diagonal. reverse swaps
    /// the last two indices of each triangle to flip its facing.
    /// </summary>
    static void AddQuad(List<int> output, int a, int b, int c, int d, bool reverse)
    {
        output.Add(a); output.Add(reverse ? c : b); output.Add(reverse ? b : c);
        output.Add(b); output.Add(reverse ? c : d); output.Add(reverse ? d : c);
    }
}
