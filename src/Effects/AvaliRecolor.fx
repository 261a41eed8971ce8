// Avali recolour effect. AvaliSkinModule.spriteRecolor sets the parameters and the technique "Recolor";
// LoadContent loads this file compiled as Effects/AvaliRecolor.o (fxc /T fx_2_0 AvaliRecolor.fx /Fo AvaliRecolor.o).
//
// recolor1: a pixel within recolor1_threshold (RGB distance) of recolor1_rgb_from, the sprite's dash colour,
//   becomes recolor1_rgb_to.
// rehue1, rehue2: a pixel whose hue, saturation and value each lie within rehueN_threshold times the matching
//   component of rehueN_threshold_mul of rehueN_rgb_from's (the light and dark body tones) is moved by
//   rehueN_rgb_to - rehueN_rgb_from in HSV, so the tone's shading is kept.

sampler2D TextureSampler : register(s0);

float recolor1_threshold;
float4 recolor1_rgb_from;
float4 recolor1_rgb_to;

float rehue1_threshold;
float4 rehue1_threshold_mul;
float4 rehue1_rgb_from;
float4 rehue1_rgb_to;

float rehue2_threshold;
float4 rehue2_threshold_mul;
float4 rehue2_rgb_from;
float4 rehue2_rgb_to;

float3 rgb2hsv(float3 c) {
    float4 k = float4(0.0, -1.0 / 3.0, 2.0 / 3.0, -1.0);
    float4 p = lerp(float4(c.bg, k.wz), float4(c.gb, k.xy), step(c.b, c.g));
    float4 q = lerp(float4(p.xyw, c.r), float4(c.r, p.yzx), step(p.x, c.r));
    float d = q.x - min(q.w, q.y);
    return float3(abs(q.z + (q.w - q.y) / (6.0 * d + 1.0e-10)), d / (q.x + 1.0e-10), q.x);
}

float3 hsv2rgb(float3 c) {
    float3 p = abs(frac(c.xxx + float3(1.0, 2.0 / 3.0, 1.0 / 3.0)) * 6.0 - 3.0);
    return c.z * lerp(float3(1.0, 1.0, 1.0), saturate(p - 1.0), c.y);
}

bool rehueMatch(float3 hsv, float threshold, float4 mul, float4 from) {
    return all(abs(hsv - rgb2hsv(from.rgb)) <= threshold * mul.xyz);
}

float3 rehue(float3 hsv, float4 from, float4 to) {
    float3 moved = hsv - rgb2hsv(from.rgb) + rgb2hsv(to.rgb);
    return hsv2rgb(float3(frac(moved.x), saturate(moved.y), saturate(moved.z)));
}

float4 RecolorPS(float4 color : COLOR0, float2 uv : TEXCOORD0) : COLOR0 {
    float4 pixel = tex2D(TextureSampler, uv);
    if (pixel.a <= 0.0)
        return pixel;
    // sprites are drawn with premultiplied alpha
    float3 rgb = pixel.rgb / pixel.a;
    float3 hsv = rgb2hsv(rgb);
    if (distance(rgb, recolor1_rgb_from.rgb) <= recolor1_threshold)
        rgb = recolor1_rgb_to.rgb;
    else if (rehueMatch(hsv, rehue1_threshold, rehue1_threshold_mul, rehue1_rgb_from))
        rgb = rehue(hsv, rehue1_rgb_from, rehue1_rgb_to);
    else if (rehueMatch(hsv, rehue2_threshold, rehue2_threshold_mul, rehue2_rgb_from))
        rgb = rehue(hsv, rehue2_rgb_from, rehue2_rgb_to);
    return float4(rgb * pixel.a, pixel.a) * color;
}

technique Recolor {
    pass Pass1 {
        PixelShader = compile ps_3_0 RecolorPS();
    }
}
