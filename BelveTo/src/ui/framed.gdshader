/*
 * Draws a picture inside a rounded rectangle, covering it the way a photo covers a frame, with an
 * optional light rim and edges that fade into what is behind. use_pic 1 draws `pic`; 0 draws the
 * node's own texture (a video player's frame) through the same mask.
 */
shader_type canvas_item;

uniform sampler2D pic : filter_linear_mipmap;
uniform float pic_aspect = 1.0;   // width over height of the picture
uniform float radius = 0.0;       // corner radius in pixels
uniform float rim = 0.0;          // 0..1 strength of a light border
uniform float fade_left = 0.0;    // share of the width that fades in from the left
uniform float fade_bottom = 0.0;  // share of the height that fades out at the bottom
uniform float fade_top = 0.0;     // share of the height that fades in at the top
uniform vec2 size = vec2(1.0);    // the node's size in pixels
uniform float use_pic = 1.0;

void fragment() {
	// Cover: the picture fills the box and the longer side is cropped, centred.
	float box = size.x / max(size.y, 1.0);
	vec2 uv = UV - 0.5;
	if (box > pic_aspect) uv.y *= pic_aspect / box; else uv.x *= box / max(pic_aspect, 0.001);
	uv += 0.5;
	vec4 c = use_pic > 0.5 ? texture(pic, uv) * COLOR : texture(TEXTURE, uv);

	// Signed distance to the rounded rectangle, negative inside.
	float r = min(radius, min(size.x, size.y) * 0.5);
	vec2 q = abs(UV * size - size * 0.5) - (size * 0.5 - vec2(r));
	float d = length(max(q, 0.0)) + min(max(q.x, q.y), 0.0) - r;
	c.rgb = mix(c.rgb, vec3(1.0), rim * clamp(1.5 + d, 0.0, 1.0));

	float a = clamp(0.5 - d, 0.0, 1.0);
	a *= clamp(UV.x / max(fade_left, 0.0001), 0.0, 1.0);
	a *= clamp((1.0 - UV.y) / max(fade_bottom, 0.0001), 0.0, 1.0);
	a *= clamp(UV.y / max(fade_top, 0.0001), 0.0, 1.0);
	COLOR = vec4(c.rgb, c.a * a);
}
