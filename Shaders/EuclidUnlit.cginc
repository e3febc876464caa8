// Shared passes of the shaders MaterialManager finds by name: the main texture tinted by _Color,
// discarding texels at or below _AlphaThreshold. _RightEye is set per renderer for stereo hosts.
#include "UnityCG.cginc"

sampler2D _MainTex;
fixed4 _Color;
float _AlphaThreshold;
float _RightEye;

struct v2f
{
	float4 pos : SV_POSITION;
	float2 uv : TEXCOORD0;
};

v2f vert(appdata_base v)
{
	v2f o;
	o.pos = UnityObjectToClipPos(v.vertex);
	o.uv = v.texcoord.xy;
	return o;
}

fixed4 frag(v2f i) : SV_Target
{
	fixed4 c = tex2D(_MainTex, i.uv) * _Color;
	clip(c.a - _AlphaThreshold);
	return c;
}
