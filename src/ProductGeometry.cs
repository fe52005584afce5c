/*
 * Builds Unity meshes for products by sampling a function over a grid of columns and rows. Lathe
 * revolves a (height, radius) profile around the vertical axis, Pouch shapes a bag from per-row
 * tables, Ribbon sweeps a flat strip along a path, and WaffleCone is a two-knot lathe. All of them
 * go through Grid. Grid lays vertices out row by row, emits two triangles per cell, can duplicate
 * everything for a back face, and then recalculates normals and tangents.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZabkowySklep
{
    // Product meshes are generated from mathematical forms.
    internal static class ProductGeometry
    {
        internal static Mesh Lathe(string name, Vector2[] profile, int sides = 20)
        {
            // sides + 1 columns puts duplicate vertices at u = 0 and u = 1, so the seam can carry
            // different UVs. The angle runs from -π to π; each knot's x is the height and its y is
            // the radius.
            return Grid(name, sides + 1, profile.Length, (column, row) =>
            {
                float u = column / (float)sides;
                float angle = (u - 0.5f) * Mathf.PI * 2f;
                Vector2 knot = profile[row];
                return (new Vector3(Mathf.Cos(angle) * knot.y, knot.x, -Mathf.Sin(angle) * knot.y), new Vector2(1f - u, knot.x));
            }, joinNormals: true);
        }

        internal static Mesh Pouch(string name, bool standing)
        {
            float[] heights = { 0f, .035f, .085f, .18f, .31f, .49f, .67f, .82f, .91f, .968f, 1f };
            float[] halfDepth = { .080f, .100f, .140f, .660f, .970f, 1.000f, .920f, .670f, .200f, .090f, .070f };
            float[] halfWidth = { .910f, .970f, .940f, .900f, .940f, .990f, 1.000f, .910f, .880f, .950f, .930f };
            // Columns 0–11 form the back half and 12–24 the front. Each half runs x from -1 to 1
            // across the width, and depth falls to zero at x = ±1, so the halves meet at the side
            // edges.
            return Grid(name, 25, heights.Length, (column, row) =>
            {
                bool front = column >= 12;
                float u = front ? (column - 12) / 12f : (12 - column) / 12f;
                float x = 2f * u - 1f;
                float height = heights[row];
                // Example: x = 0 gives 1 and x = ±1 gives 0, so the bag bulges in the middle of
                // its width.
                float hemisphere = Mathf.Pow(Mathf.Max(0f, 1f - x * x), .62f);
                float undulation = 1f + .085f * Mathf.Sin(x * 16f + height * 19f)
                                      + .035f * Mathf.Cos(x * 28f - height * 31f);
                float depth = hemisphere * halfDepth[row] * undulation;
                // Flattens the bottom four rows toward a rounder base. At row 0 the blend factor
                // is 1, giving hemisphere * .8; at row 3 (height .18) it is about .30.
                if (standing && row < 4)
                {
                    depth = Mathf.Lerp(depth, hemisphere * .8f, 1f - height * 3.9f);
                }

                // Only the top and bottom edge rows are wiggled by up to ±.009. The UV still uses
                // the unmodified height.
                if (row == 0 || row == heights.Length - 1)
                {
                    height += Mathf.Sin(x * 10f + row) * .009f;
                }

                return (new Vector3((front ? 1f : -1f) * depth, height, halfWidth[row] * x), new Vector2(column / 24f, heights[row]));
            }, true);
        }

        internal static Mesh Ribbon(string name, int steps, System.Func<float, Vector3> path, Vector3 halfWidth)
        {
            // Two columns per row: each row places a vertex at path(v) minus and plus halfWidth,
            // with v running from 0 to 1 over steps + 1 rows.
            return Grid(name, 2, steps + 1, (column, row) =>
            {
                float v = row / (float)steps;
                return (path(v) + (column == 0 ? -halfWidth : halfWidth), new Vector2(column, v));
            }, doubleSided: true);
        }

        internal static Mesh WaffleCone()
        {
            return Lathe("Waffle cone", new[] { new Vector2(0f, .018f), new Vector2(1f, .500f) }, 16);
        }

        private static Mesh Grid(string name, int columns, int rows, System.Func<int, int, (Vector3, Vector2)> point, bool reverse = false, bool doubleSided = false, bool joinNormals = false)
        {
            int count = columns * rows;
            Vector3[] vertices = new Vector3[doubleSided ? 2 * count : count];
            Vector2[] uv = new Vector2[vertices.Length];
            // Capacity is 6 indices per cell, or 12 when a back copy is added.
            List<int> triangles = new List<int>((columns - 1) * (rows - 1) * (doubleSided ? 12 : 6));
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    int index = row * columns + column;
                    var value = point(column, row);
                    vertices[index] = value.Item1;
                    uv[index] = value.Item2;
                    if (doubleSided)
                    {
                        // The back copy sits count entries later and gets the opposite winding, so
                        // RecalculateNormals points its normals the other way.
                        vertices[index + count] = vertices[index];
                        uv[index + count] = uv[index];
                    }

                    // The last row and column start no cell, because they have no neighbour below
                    // or to the right.
                    if (row == rows - 1 || column == columns - 1)
                    {
                        continue;
                    }

                    AddQuad(triangles, index, index + 1, index + columns, index + columns + 1, reverse);
                    if (doubleSided)
                    {
                        AddQuad(triangles, index + count, index + count + 1, index + count + columns, index + count + columns + 1, !reverse);
                    }
                }
            }

            Mesh mesh = new Mesh { name = name, vertices = vertices, uv = uv, triangles = triangles.ToArray() };
            mesh.RecalculateNormals();
            if (joinNormals)
            {
                // The first and last column meet at a seam; share their normal.
                Vector3[] normals = mesh.normals;
                for (int row = 0; row < rows; row++)
                {
                    // The seam vertices are separate vertices, so RecalculateNormals gives each
                    // only its own side's faces. Averaging the two normals hides the shading
                    // break.
                    int first = row * columns;
                    int last = first + columns - 1;
                    normals[first] = normals[last] = (normals[first] + normals[last]).normalized;
                }

                mesh.normals = normals;
            }

            // Tangents are derived from the final normals and UVs, so they come last.
            mesh.RecalculateTangents();
            return mesh;
        }

        /// <summary>
        /// Here a is the cell's corner, b the vertex to its right, c the one in the next row, and d
        /// the diagonal. Reverse swaps the order within each triangle, which flips the face Unity
        /// renders.
        /// </summary>
        private static void AddQuad(List<int> output, int a, int b, int c, int d, bool reverse)
        {
            output.Add(a); output.Add(reverse ? c : b); output.Add(reverse ? b : c);
            output.Add(b); output.Add(reverse ? c : d); output.Add(reverse ? d : c);
        }
    }
}
