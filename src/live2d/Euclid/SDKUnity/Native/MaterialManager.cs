/*
 * Makes and caches the shared materials: one per texture, stencil mode and blend mode, and one
 * clipping base material. Each stencil mode has its own shader, found by name.
 */
using System.Collections.Generic;
using live2d.Euclid.SDKUnity.Native.Extentions;
using UnityEngine;

namespace live2d.Euclid.SDKUnity.Native
{
	public class MaterialManager
	{
		public enum BlendMode
		{
			None,
			Normal,
			Add,
			Multiply,
			Screen
		}

		/// <summary>
		/// Content is drawn only where its masks marked the stencil; Mask marks it.
		/// </summary>
		public enum StencilMode
		{
			None,
			Content,
			Mask
		}

		static readonly string[] ShaderNames = { "Euclid/Unlit", "Euclid/Masked", "Euclid/Mask" };
		const string ClippingBaseShaderName = "Euclid/ClippingBase";

		readonly Dictionary<string, Material> _materials = new Dictionary<string, Material>();
		Material _clippingBaseMaterial;

		internal Material GetMaterial(string textureName, Texture2D texture, StencilMode stencilMode, BlendMode blendMode)
		{
			string key = textureName + "/" + stencilMode + "/" + blendMode;
			Material material;
			if (!_materials.TryGetValue(key, out material))
			{
				material = new Material(Shader.Find(ShaderNames[(int)stencilMode]));
				// SetBlendMode logs and returns null for a mode it has no factors for (Screen);
				// such a mesh is drawn with Normal blending instead.
				if (material.SetBlendMode(blendMode) == null)
				{
					material.SetBlendMode(BlendMode.Normal);
				}
				material.SetMainTexture(texture);
				_materials.Add(key, material);
			}
			return material;
		}

		internal Material GetClippingBaseMaterial()
		{
			if (_clippingBaseMaterial == null)
			{
				_clippingBaseMaterial = new Material(Shader.Find(ClippingBaseShaderName));
			}
			return _clippingBaseMaterial;
		}
	}
}
