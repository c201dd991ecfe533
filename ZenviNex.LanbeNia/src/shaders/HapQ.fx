// Hap Q to RGB(A). tex0 holds the scaled YCoCg of Hap Q (Co in red, Cg in green, the scale in blue,
// Y in alpha); tex1 holds the alpha plane of Hap Q Alpha. The vertex shader is the full-screen
// triangle's, so each pass sets only the pixel shader.
Texture2D tex0;
Texture2D tex1;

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

float3 ScaledYCoCgToRGB(float4 c)
{
    // The scale is stored as (scale - 1) / 8 in five bits; the offset of the chroma is 0.5.
    float scale = (c.b * (255.0 / 8.0)) + 1.0;
    float co = (c.r - (0.5 * 256.0 / 255.0)) / scale;
    float cg = (c.g - (0.5 * 256.0 / 255.0)) / scale;
    float y = c.a;
    return float3(y + co - cg, y + cg, y - co - cg);
}

float4 PS_HapQ(psInput input) : SV_Target
{
    return float4(ScaledYCoCgToRGB(tex0.Sample(linearSampler, input.uv)), 1.0);
}

float4 PS_HapQAlpha(psInput input) : SV_Target
{
    float alpha = tex1.Sample(linearSampler, input.uv).r;
    return float4(ScaledYCoCgToRGB(tex0.Sample(linearSampler, input.uv)), alpha);
}

technique11 HapQ
{
    pass P0
    {
        SetPixelShader(CompileShader(ps_4_0, PS_HapQ()));
    }
}

technique11 HapQAlpha
{
    pass P0
    {
        SetPixelShader(CompileShader(ps_4_0, PS_HapQAlpha()));
    }
}
