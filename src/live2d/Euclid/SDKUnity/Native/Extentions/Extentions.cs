using UnityEngine;
using UnityEngine.Rendering;

namespace live2d.Euclid.SDKUnity.Native.Extentions
{
	/// <summary>
	/// These property names must match the blend properties declared by the shaders that use the
	/// material.
	/// </summary>
	static class Blending
	{
		/// <summary>
		/// Colour and alpha get separate source and destination factors.
		/// </summary>
		static void _setBlendMode(Material mat, BlendMode sC, BlendMode dC, BlendMode sA, BlendMode dA)
		{
			mat.SetInt("_BlendSrcColor", (int)sC);
			mat.SetInt("_BlendDstColor", (int)dC);
			mat.SetInt("_BlendSrcAlpha", (int)sA);
			mat.SetInt("_BlendDstAlpha", (int)dA);
		}

		static void _setBlendMode(Material mat, BlendMode src, BlendMode dst)
		{
			_setBlendMode(mat, src, dst, src, dst);
		}

		public static Material SetBlendMode(this Material mat, MaterialManager.BlendMode blend)
		{
			switch (blend)
			{
			// Normal uses One for source colour, which assumes premultiplied alpha, but keeps
			// SrcAlpha for the alpha channel.
			case MaterialManager.BlendMode.Normal:
				_setBlendMode(mat, BlendMode.One, BlendMode.OneMinusSrcAlpha, BlendMode.SrcAlpha, BlendMode.OneMinusSrcAlpha);
				break;
			case MaterialManager.BlendMode.Add:
				// For Add, source alpha is weighted by Zero, so the destination alpha stays
				// unchanged.
				_setBlendMode(mat, BlendMode.One, BlendMode.One, BlendMode.Zero, BlendMode.One);
				break;
			case MaterialManager.BlendMode.Multiply:
				_setBlendMode(mat, BlendMode.DstColor, BlendMode.OneMinusSrcAlpha, BlendMode.SrcAlpha, BlendMode.OneMinusSrcAlpha);
				break;
			// None leaves whatever blend settings the material already has.
			case MaterialManager.BlendMode.None:
				break;
			// Screen is not mapped to any factors, so it returns null the same way as an unknown
			// value, and callers must check for that.
			case MaterialManager.BlendMode.Screen:
			default:
				Debug.LogErrorFormat("[Live2D Euclid] -- INTERNAL ERROR -- Unknown blending mode ({0}) supplied.", blend);
				return null;
			}
			return mat;
		}
	}

	static class Texture
	{
		public static Material SetMainTexture(this Material mat, Texture2D tex)
		{
			mat.mainTexture = tex;
			return mat;
		}
	}
}
