/*
 * The model asset: the model data the native body is built from, the textures its art meshes name
 * and whether clipping masks are used. The native body is created once, on first use, and the
 * materials are shared by every model made from this body.
 */
using System;
using UnityEngine;

namespace live2d.Euclid.SDKUnity.Native
{
	[Serializable]
	public class EuclidBody
	{
		public byte[] modelData;
		public Texture2D[] textures;
		public bool IsClippingEnabled;

		IntPtr _internalBodyPtr;
		readonly MaterialManager _materialManager = new MaterialManager();

		internal IntPtr InternalBodyPtr
		{
			get
			{
				if (_internalBodyPtr == IntPtr.Zero)
				{
					_internalBodyPtr = NativeInterface.ecdCreateBody(modelData, modelData.Length);
				}
				return _internalBodyPtr;
			}
		}

		/// <summary>
		/// textureName is the texture's name without ".png"; a name no texture has gives a material
		/// with no texture.
		/// </summary>
		internal Material GetMaterial(string textureName, MaterialManager.StencilMode stencilMode, MaterialManager.BlendMode blendMode)
		{
			Texture2D texture = Array.Find(textures, t => t.name == textureName);
			return _materialManager.GetMaterial(textureName, texture, stencilMode, blendMode);
		}

		internal Material GetClippingBaseMaterial()
		{
			return _materialManager.GetClippingBaseMaterial();
		}
	}
}
