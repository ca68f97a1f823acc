using System.Collections.Generic;
using UnityEngine;

namespace documents
{
	/// <summary>
	/// Compares the live section cut (box or plane of SceneBuilder) with section planes stored in a
	/// viewpoint, in the stored form (flipped normal, negated distance).
	/// </summary>
	public static class TestSection
	{
		const float normalEpsilon = 1e-4f;
		const float distEpsilon = 1e-3f;

		/// <summary>True when the live cut differs from the planes (none stored and no cut: no change).</summary>
		public static bool Test(List<vim.SPlane> planes)
		{
			var live = LivePlanes();
			int storedCount = planes != null ? planes.Count : 0;
			if (live.Count != storedCount)
				return true;
			for (int i = 0; i < storedCount; i++)
			{
				var stored = planes[i];
				if (stored == null || stored.Normal == null)
					return true;
				var n = live[i].normal;
				if (Mathf.Abs(-n.x - stored.Normal.x) > normalEpsilon || Mathf.Abs(-n.y - stored.Normal.y) > normalEpsilon || Mathf.Abs(-n.z - stored.Normal.z) > normalEpsilon)
					return true;
				if (Mathf.Abs(-live[i].distance - stored.Dist) > distEpsilon)
					return true;
			}
			return false;
		}

		static List<Plane> LivePlanes()
		{
			var result = new List<Plane>();
			var builder = SceneBuilder.Instance;
			if (builder == null || !(builder.Clipping && builder.IsSectionClipping))
				return result;
			if (builder.IsClippingCube)
				result.AddRange(builder.clippingBoxPlanes);
			else
				result.Add(builder.ClippingPlane);
			return result;
		}
	}

	/// <summary>Compares stored visibility and colour groups with the scene's current ones.</summary>
	public static class SceneGroupsComparison
	{
		public static bool IsEquals(this vim.VisGroup group, Scene scene)
		{
			return group.IsEquals(scene != null ? scene.GetStates() : null);
		}

		public static bool IsEquals(this vim.ColorGroup group, Scene scene)
		{
			return group.IsEquals(scene != null ? scene.GetColors() : null);
		}
	}
}
