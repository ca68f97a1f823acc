/*
 * Immediate-mode GUI helpers that wrap GUILayout calls in vertical or horizontal groups with fixed
 * or flexible spacing. Boxes, buttons and toggles use a textured style when a texture is given and
 * a plain style otherwise. These styles come from public static fields that start null, so callers
 * must assign them before drawing. Row and column helpers come in Begin/End pairs that must be
 * called in matching order in the same GUI pass, because each Begin opens nested groups that its
 * End closes.
 */
using UnityEngine;

namespace HUD
{
	internal static class Helpers
	{
		public static void Box(Rect rect, Texture2D texture)
		{
			var content = texture ? new GUIContent(texture) : new GUIContent(string.Empty);
			var style = texture ? texturedBox : box;

			GUI.Box(rect, content, style);
		}

		public static void Box(Texture2D texture)
		{
			var content = texture ? new GUIContent(texture) : new GUIContent(string.Empty);
			var style = texture ? texturedBox : box;

			GUILayout.Box(content, style);
		}

		public static float Slider(string name, float value, float min, float max)
		{
			GUILayout.BeginVertical();
			GUILayout.Label(name);
			value = GUILayout.HorizontalSlider(value, min, max);
			GUILayout.EndVertical();
			return value;
		}

		/// <summary>
		/// display is converted with ToString and written after the name, so name "Speed" and
		/// display 2.5 give "Speed: 2.5".
		/// </summary>
		public static float Slider(string name, float value, float min, float max, object display)
		{
			GUILayout.BeginVertical();
			GUILayout.Label(string.Format("{0}: {1}", name, display.ToString()));
			value = GUILayout.HorizontalSlider(value, min, max);
			GUILayout.EndVertical();
			return value;
		}

		/// <summary>
		/// Pads the top by a fixed amount, while the next overload uses flexible space and pushes
		/// the button to the bottom of its group.
		/// </summary>
		public static bool Button(Texture2D texture, string text, float space)
		{
			GUILayout.BeginVertical();
			GUILayout.Space(space);
			var content = texture ? new GUIContent(texture) : new GUIContent(text);
			var style = texture ? texturedButton : button;
			var result = GUILayout.Button(content, style);
			GUILayout.EndVertical();
			return result;
		}

		public static bool Button(Texture2D texture, string text)
		{
			GUILayout.BeginVertical();
			GUILayout.FlexibleSpace();
			var content = texture ? new GUIContent(texture) : new GUIContent(text);
			var style = texture ? texturedButton : button;
			var result = GUILayout.Button(content, style);
			GUILayout.EndVertical();
			return result;
		}

		/// <summary>
		/// Changes the chosen style's alignment only for this draw and then restores it, because
		/// the style object is shared by every caller. The shared static space field is used as the
		/// top padding.
		/// </summary>
		public static bool Button(Texture2D texture, string text, TextAnchor aligment)
		{
			var style = texture ? texturedButton : button;
			var old = style.alignment;
			style.alignment = aligment;
			var result = Button(texture, text, space);
			style.alignment = old;
			return result;
		}

		public static void Space(int pixels)
		{
			GUILayout.Space(pixels);
		}

		/// <summary>
		/// Sizes the toggle to the texture's pixel width and height.
		/// </summary>
		public static bool Toggle(bool value, Texture2D texture)
		{
			GUILayout.BeginVertical();
			GUILayout.FlexibleSpace();
			value = GUILayout.Toggle(value, texture, texturedToggle, GUILayout.Width(texture.width), GUILayout.Height(texture.height));
			GUILayout.EndVertical();
			return value;
		}

		public static bool Toggle(bool value, Texture2D texture, float space)
		{
			GUILayout.BeginVertical();
			GUILayout.Space(space);
			value = GUILayout.Toggle(value, texture, texturedToggle, GUILayout.Width(texture.width), GUILayout.Height(texture.height));
			GUILayout.EndVertical();
			return value;
		}

		/// <summary>
		/// Text toggles use the current skin's toggle style, not texturedToggle.
		/// </summary>
		public static bool Toggle(bool value, string name)
		{
			GUILayout.BeginVertical();
			GUILayout.FlexibleSpace();
			value = GUILayout.Toggle(value, name);
			GUILayout.EndVertical();
			return value;
		}

		public static bool Toggle(bool value, string name, float space)
		{
			GUILayout.BeginVertical();
			GUILayout.Space(space);
			value = GUILayout.Toggle(value, name);
			GUILayout.EndVertical();
			return value;
		}

		/// <summary>
		/// Opens three groups: a horizontal one with a left margin, a vertical one, and an inner
		/// horizontal one of width rowWidthInternal. EndRow adds trailing space and closes them in
		/// reverse order.
		/// </summary>
		public static void BeginRow()
		{
			GUILayout.BeginHorizontal();
			GUILayout.Space(margin);
			GUILayout.BeginVertical();
			GUILayout.BeginHorizontal(GUILayout.Width(rowWidthInternal));
		}

		public static void EndRow(int pixels)
		{
			GUILayout.Space(pixels);
			GUILayout.EndHorizontal();
			GUILayout.EndVertical();
			GUILayout.EndHorizontal();
		}

		public static void BeginColumn(float width)
		{
			GUILayout.BeginHorizontal();
			GUILayout.Space(margin);
			GUILayout.BeginVertical(GUILayout.Width(width));
		}

		public static void EndColumn()
		{
			GUILayout.EndVertical();
			GUILayout.Space(margin);
			GUILayout.EndHorizontal();
		}

		/// <summary>
		/// The margin parameter hides the static field, so this overload should be paired with
		/// EndColumn(margin).
		/// </summary>
		public static void BeginColumn(float width, float margin)
		{
			GUILayout.BeginHorizontal();
			GUILayout.Space(margin);
			GUILayout.BeginVertical(GUILayout.Width(width));
		}

		public static void EndColumn(float margin)
		{
			GUILayout.EndVertical();
			GUILayout.Space(margin);
			GUILayout.EndHorizontal();
		}

		public static float space = 15;
		public static float margin = 15;
		public static float rowWidthInternal = 4;

		public static GUIStyle texturedBox = null;
		public static GUIStyle box = null;
		public static GUIStyle texturedButton = null;
		public static GUIStyle button = null;
		public static GUIStyle texturedToggle = null;
	}
}
