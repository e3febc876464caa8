// Base mask: marks the clipped content's own area with _StencilRef1; draws no colour.
Shader "Euclid/ClippingBase"
{
	Properties
	{
		_MainTex ("Texture", 2D) = "white" {}
		_Color ("Color", Color) = (1,1,1,1)
		_RightEye ("Right Eye", Float) = 0
		_AlphaThreshold ("Alpha Threshold", Float) = 0
		_StencilRef1 ("Mask Stencil Ref", Int) = 1
		_StencilRef2 ("Content Stencil Ref", Int) = 2
		_BlendSrcColor ("Blend Source Color", Int) = 1
		_BlendDstColor ("Blend Destination Color", Int) = 10
		_BlendSrcAlpha ("Blend Source Alpha", Int) = 5
		_BlendDstAlpha ("Blend Destination Alpha", Int) = 10
	}
	SubShader
	{
		Tags { "Queue"="Transparent" "RenderType"="Transparent" "IgnoreProjector"="True" }
		Cull Off
		ZWrite Off
		Blend [_BlendSrcColor] [_BlendDstColor], [_BlendSrcAlpha] [_BlendDstAlpha]
		ColorMask 0
		Stencil { Ref [_StencilRef1] Comp Always Pass Replace }
		Pass
		{
			CGPROGRAM
			#pragma vertex vert
			#pragma fragment frag
			#include "EuclidUnlit.cginc"
			ENDCG
		}
	}
}
