// Planar YUV with alpha to RGBA. tex0..tex3 hold the Y, U, V and A planes, one channel each; the
// planes of more than 8 bits are 16-bit textures whose values fill only the low bits, so they are
// scaled by valueScale (65535 / 1023 for 10 bits). The colours are BT.709 in limited range.
Texture2D tex0;
Texture2D tex1;
Texture2D tex2;
Texture2D tex3;

float valueScale = 65535.0 / 1023.0;

SamplerState linearSampler : IMMUTABLE
{
    Filter = MIN_MAG_MIP_LINEAR;
    AddressU = Clamp;
    AddressV = Clamp;
};

struct psInput
{
    float4 pos : SV_POSITION;
    float2 uv : TEXCOORD0;
};

float4 PS_YUVA2RGBA(psInput input) : SV_Target
{
    float y = tex0.Sample(linearSampler, input.uv).r * valueScale;
    float u = tex1.Sample(linearSampler, input.uv).r * valueScale;
    float v = tex2.Sample(linearSampler, input.uv).r * valueScale;
    float a = tex3.Sample(linearSampler, input.uv).r * valueScale;

    y = (y - 16.0 / 255.0) * (255.0 / 219.0);
    u = (u - 128.0 / 255.0) * (255.0 / 224.0);
    v = (v - 128.0 / 255.0) * (255.0 / 224.0);

    float3 rgb = float3(y + 1.5748 * v,
                        y - 0.1873 * u - 0.4681 * v,
                        y + 1.8556 * u);
    return float4(saturate(rgb), saturate(a));
}

technique11 YUVA2RGBA
{
    pass P0
    {
        SetPixelShader(CompileShader(ps_4_0, PS_YUVA2RGBA()));
    }
}
