/*
 * Finds the image files behind an AutoCAD material's diffuse and bump maps, registers each one
 * with the current vimexp scene, and returns the scene texture id. GetDiffTexture and
 * GetBumpTexture pick the texture. GetTexturePath finds the file on disk. AddTexture wraps the
 * path in a TextureDesc and adds it to vimexpProject.m_current_scene. Guid.Empty means no texture
 * was found or the file could not be located.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Evvirel
{
	#region Textures

	internal class Textures
	{
		private static string ProgramFolder
		{
			get
			{
				// A 64-bit process, or a 32-bit process under WOW64 (PROCESSOR_ARCHITEW6432 set),
				// uses the x86 Program Files folder; any other process uses ProgramFiles.
				if (8 == IntPtr.Size || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))
				{
					return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
				}

				return Environment.GetEnvironmentVariable("ProgramFiles");
			}
		}

		public static string MaterialsFolder2
		{
			get
			{
				return ProgramFolder + @"\Common Files\Autodesk Shared\Materials\Textures\2\Mats\";
			}
		}
		public static string MaterialsFolder1
		{
			get
			{
				return ProgramFolder + @"\Common Files\Autodesk Shared\Materials\Textures\1\Mats\";
			}
		}


		public static string MaterialsFolder3
		{
			get
			{
				return ProgramFolder + @"\Common Files\Autodesk Shared\Materials\Textures\3\Mats\";
			}
		}

		public static vimexp.Guid GetDiffTexture(Material acad_mat)
		{
			ImageFileTexture tex = acad_mat.Diffuse.Map.Texture as ImageFileTexture;

			if (tex != null)
			{
				return AddTexture(GetTexturePath(tex.SourceFileName));
			}
			else if (acad_mat.Diffuse.Map.Texture is WoodTexture)
			{
				// Return default wood
				return AddTexture(GetTexturePath("Woods - Plastics.Finish Carpentry.Wood.Red Birch.jpg"));
			}

			return vimexp.Guid.Empty;
		}

		public static vimexp.Guid GetBumpTexture(Material acad_mat)
		{
			ImageFileTexture tex = acad_mat.Bump.Texture as ImageFileTexture;

			if (tex != null)
			{
				return AddTexture(GetTexturePath(tex.SourceFileName));
			}

			return vimexp.Guid.Empty;
		}

		/// <summary>
		/// Search order is the path as given, then the bare file name in the current scene's
		/// drawing folder, then library folders 2, 1 and 3. For example, a missing
		/// "C:\old\brick.jpg" is looked up as "brick.jpg" in m_dwg_file_path. If nothing exists it
		/// returns an empty string, which AddTexture turns into Guid.Empty.
		/// </summary>
		private static string GetTexturePath(string value)
		{
			if (System.IO.File.Exists(value))
			{
				return value;
			}

			var texname = System.IO.Path.GetFileName(value);
			if (System.IO.File.Exists(System.IO.Path.Combine((vimexpProject.m_current_scene).m_dwg_file_path, texname))) {
				return System.IO.Path.Combine((vimexpProject.m_current_scene).m_dwg_file_path, texname);
			}

			if (System.IO.File.Exists(MaterialsFolder2 + texname))
			{
				return MaterialsFolder2 + texname;
			}
			else if (System.IO.File.Exists(MaterialsFolder1 + texname))
			{
				return MaterialsFolder1 + texname;
			}
			else if (System.IO.File.Exists(MaterialsFolder3 + texname))
			{
				return MaterialsFolder3 + texname;
			}

			return string.Empty;
		}

		private static vimexp.Guid AddTexture(string texture_path)
		{
			if (!string.IsNullOrEmpty(texture_path))
			{
				TextureDesc textureDesc = new TextureDesc(texture_path);

				vimexpProject.m_current_scene.Add(textureDesc);

				return textureDesc.Id;
			}
			return vimexp.Guid.Empty;
		}
	}
	#endregion // Textures

	#region TextureDesc
	public class TextureDesc : vim.Vimexp2.SceneTexture
	{
		public TextureDesc(string _path)
		{
			this.path = _path;
			// The id comes from a hash of the file name only, so two paths ending in the same file
			// name get the same id.
			this.Id = vimexp.Utils.LongToGUID(vim.Hash.Long(System.IO.Path.GetFileName(this.path)), 0);
		}
	}
	#endregion // TextureDesc
}
