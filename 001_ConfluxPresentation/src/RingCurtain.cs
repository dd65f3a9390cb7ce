using UnityEngine;

namespace Conflux.Presentation
{
	// A generated cylindrical curtain mesh around a player, leaning inward toward the top. Each
	// instance owns its own runtime mesh.
	public sealed class RingCurtain
	{
		readonly MeshFilter _filter;
		Mesh _mesh;

		public float Radius { get; private set; }

		public RingCurtain(MeshFilter filter, string name, float radius, float height, float lean, int segments, int rows, float uvAround)
		{
			_filter = filter;
			Radius = radius;

			// One extra column repeats the first at angle 2π, so the UVs can run to uvAround
			// without wrapping back to 0 at the seam.
			var ring = segments + 1;
			var vertices = new Vector3[ring * rows];
			var uv = new Vector2[vertices.Length];
			var colours = new Color32[vertices.Length];

			for (var i = 0; i < ring; i++)
			{
				var angle = Mathf.PI * 2f * i / segments;
				var around = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
				for (var j = 0; j < rows; j++)
				{
					// Quadratic, because a straight lean reads as a cone.
					var v = j / (rows - 1f);
					// The lean grows with height squared. With lean 0.4 the radius shrinks by 0.1
					// halfway up and by 0.4 at the top.
					var r = radius - lean * v * v;
					var index = j * ring + i;
					vertices[index] = around * r + Vector3.up * (height * v);
					uv[index] = new Vector2(uvAround * i / segments, v);
					colours[index] = new Color32(255, 255, 255, 255);
				}
			}

			// Each quad between adjacent columns and rows takes two triangles, six indices.
			var triangles = new int[segments * (rows - 1) * 6];
			var t = 0;
			for (var j = 0; j < rows - 1; j++)
				for (var i = 0; i < segments; i++)
				{
					var a = j * ring + i;
					var b = a + 1;
					var c = a + ring;
					var d = c + 1;
					// Unity's front faces are clockwise, counted from outside the curtain.
					triangles[t++] = a;
					triangles[t++] = c;
					triangles[t++] = b;
					triangles[t++] = b;
					triangles[t++] = c;
					triangles[t++] = d;
				}

			_mesh = new Mesh { name = name };
			_mesh.vertices = vertices;
			_mesh.uv = uv;
			_mesh.colors32 = colours;
			_mesh.triangles = triangles;
			_mesh.RecalculateBounds();

			filter.sharedMesh = _mesh;
		}

		// The swell as a scale of the whole mesh, not a per-frame move of its vertices.
		public void Swell(float swell) => _filter.transform.localScale = new Vector3(swell, 1f, swell);

		public void Dispose()
		{
			if (_mesh != null)
				Object.Destroy(_mesh);
			_mesh = null;
		}
	}

}
