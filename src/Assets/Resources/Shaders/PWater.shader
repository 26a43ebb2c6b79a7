// Agua del juego: translúcida, la transparencia sale del color de vértice y las olas crecen con el viento (_PWind).
Shader "Puentes/PWater"
{
    Properties
    {
        _Color ("Color", Color) = (0.2, 0.45, 0.6, 0.75)
    }
    SubShader
    {
        Tags { "Queue" = "Transparent" "RenderType" = "Transparent" }
        Blend SrcAlpha OneMinusSrcAlpha
        ZWrite Off
        Pass
        {
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #include "UnityCG.cginc"

            fixed4 _Color;
            float _PWind;

            struct appdata { float4 vertex : POSITION; fixed4 color : COLOR; };
            struct v2f { float4 pos : SV_POSITION; fixed4 color : COLOR; };

            v2f vert (appdata v)
            {
                v2f o;
                float4 p = mul(unity_ObjectToWorld, v.vertex);
                float amp = 0.05 + 0.004 * _PWind;
                p.y += (sin(p.x * 0.9 + _Time.y * 1.7) + sin(p.z * 0.6 + _Time.y * 1.1)) * amp * v.color.a;
                o.pos = mul(UNITY_MATRIX_VP, p);
                o.color = fixed4(_Color.rgb, _Color.a * v.color.a);
                return o;
            }

            fixed4 frag (v2f i) : SV_Target { return i.color; }
            ENDCG
        }
    }
}
