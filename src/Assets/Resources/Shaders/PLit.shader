// Sombreado del juego: color de vértice × _Color, luz del sol global (_PSunDir), brillo metálico, emisión
// (_Glow) y niebla por distancia (_PFog, _PFogRange).
Shader "Puentes/PLit"
{
    Properties
    {
        _Color ("Color", Color) = (1, 1, 1, 1)
        _Metallic ("Metálico", Range(0, 1)) = 0.1
        _Glow ("Emisión", Range(0, 1)) = 0
    }
    SubShader
    {
        Tags { "RenderType" = "Opaque" }
        Pass
        {
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #include "UnityCG.cginc"

            fixed4 _Color;
            float _Metallic, _Glow;
            float4 _PSunDir, _PFog, _PFogRange;

            struct appdata { float4 vertex : POSITION; float3 normal : NORMAL; fixed4 color : COLOR; };
            struct v2f { float4 pos : SV_POSITION; float3 normal : TEXCOORD0; float3 world : TEXCOORD1; fixed4 color : COLOR; };

            v2f vert (appdata v)
            {
                v2f o;
                o.pos = UnityObjectToClipPos(v.vertex);
                o.normal = UnityObjectToWorldNormal(v.normal);
                o.world = mul(unity_ObjectToWorld, v.vertex).xyz;
                o.color = v.color * _Color;
                return o;
            }

            fixed4 frag (v2f i) : SV_Target
            {
                float3 n = normalize(i.normal);
                float3 sun = normalize(_PSunDir.xyz);
                float3 view = normalize(_WorldSpaceCameraPos - i.world);
                float diffuse = saturate(dot(n, sun)) * 0.75 + 0.35;
                float spec = pow(saturate(dot(reflect(-sun, n), view)), 24) * _Metallic;
                fixed3 c = i.color.rgb * diffuse + spec;
                c = lerp(c, i.color.rgb, _Glow);
                float fog = saturate((distance(_WorldSpaceCameraPos, i.world) - _PFogRange.x) / (_PFogRange.y - _PFogRange.x));
                return fixed4(lerp(c, _PFog.rgb, fog), 1);
            }
            ENDCG
        }
    }
}
