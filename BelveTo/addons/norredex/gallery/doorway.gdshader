/*
 * A doorway: an arch, a 16:9 frame or a round portal inset by `pad`, filled with the picture when
 * there is one and with the app's colours otherwise. Its rim glows brighter with life and focus, and
 * the veil darkens it toward the deep colour.
 */
shader_type canvas_item;

uniform float pad = 26.0;                 // inset in pixels on every side
uniform vec4 deep : source_color = vec4(0.07, 0.04, 0.19, 1.0);
uniform vec4 hue : source_color = vec4(0.54, 0.42, 1.0, 1.0);
uniform vec4 glow : source_color = vec4(0.45, 0.85, 1.0, 1.0);
uniform float seed = 0.0;                 // 0..1, a per-app variation
uniform float t = 0.0;                    // seconds
uniform vec2 size = vec2(1.0);            // the node's size in pixels
uniform sampler2D pic : filter_linear_mipmap;
uniform float has_pic = 0.0;
uniform float pic_aspect = 1.0;
uniform float veil = 0.0;                 // 0..1 darkening
uniform int shape = 0;                    // 0 arch, 1 frame, 2 portal
uniform float focus = 0.0;
uniform float life = 0.0;                 // 0..1, how awake it is
uniform vec2 mouse = vec2(0.5);           // pointer across the inner area, 0..1

// Signed distance to a box with rounded corners, negative inside.
float box(vec2 p, vec2 c, vec2 half_size, float r) {
	vec2 q = abs(p - c) - (half_size - vec2(r));
	return length(max(q, 0.0)) + min(max(q.x, q.y), 0.0) - r;
}

void fragment() {
	vec2 inner = max(size - vec2(pad * 2.0), vec2(1.0));
	vec2 p = UV * size - vec2(pad);           // pixels from the inner top-left
	vec2 uv = p / inner;                      // 0..1 across the door

	// Distance to the door's outline: a circle, a frame with small corners, or an arch (a box
	// under a half circle as wide as it).
	float d;
	if (shape == 2) d = length(p - inner * 0.5) - min(inner.x, inner.y) * 0.5;
	else if (shape == 1) d = box(p, inner * 0.5, inner * 0.5, 10.0);
	else {
		float r = min(inner.x, inner.y) * 0.5;
		d = min(box(p, vec2(inner.x * 0.5, (r + inner.y) * 0.5), vec2(inner.x * 0.5, (inner.y - r) * 0.5), 0.0),
			length(p - vec2(inner.x * 0.5, r)) - r);
	}

	// The picture covers the door, nudged toward the pointer while awake; without one, the colours.
	vec3 c;
	if (has_pic > 0.5) {
		float ratio = inner.x / inner.y;
		vec2 v = uv - 0.5;
		if (ratio > pic_aspect) v.y *= pic_aspect / ratio; else v.x *= ratio / max(pic_aspect, 0.001);
		v += (mouse - 0.5) * 0.02 * life;
		c = texture(pic, v + 0.5).rgb;
	} else {
		c = mix(hue.rgb, deep.rgb, clamp(uv.y * 0.8 + 0.2 * sin(t * 0.5 + seed * 6.2832), 0.0, 1.0));
	}
	c = mix(c, deep.rgb, veil);

	float inside = clamp(0.5 - d, 0.0, 1.0);
	float rim = clamp(1.0 - abs(d + 1.0) / (2.0 + 4.0 * life), 0.0, 1.0) * (0.35 + 0.45 * life + 0.2 * focus);
	vec3 col = mix(c, glow.rgb, rim * inside);
	float a = max(inside, rim * 0.6);
	COLOR = vec4(mix(glow.rgb, col, inside), a * COLOR.a);
}
