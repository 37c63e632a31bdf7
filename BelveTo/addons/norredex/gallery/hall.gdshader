/*
 * The hall behind every page: the deep colour with a soft light of the main colour above, tinged by
 * the glow, breathing slowly with time and sliding with the page's scroll (drift).
 */
shader_type canvas_item;

uniform float aspect = 1.0;               // width over height of the hall
uniform vec4 deep : source_color = vec4(0.07, 0.04, 0.19, 1.0);
uniform vec4 hue : source_color = vec4(0.54, 0.42, 1.0, 1.0);
uniform vec4 glow : source_color = vec4(0.45, 0.85, 1.0, 1.0);
uniform float t = 0.0;                    // seconds
uniform float drift = 0.0;                // the scroll, in hall heights

void fragment() {
	vec2 p = vec2((UV.x - 0.5) * aspect, UV.y + drift);
	float light = exp(-dot(p - vec2(0.2, -0.1), p - vec2(0.2, -0.1)) * 1.5);
	vec3 c = mix(deep.rgb, hue.rgb, 0.35 * light);
	c += glow.rgb * 0.05 * light * (0.5 + 0.5 * sin(t * 0.3));
	COLOR = vec4(c, 1.0);
}
