#version 120
// The sprite's texel tinted by its ink.
uniform sampler2D texture0;
void main()
{
    gl_FragColor = texture2D(texture0, gl_TexCoord[0].st) * gl_Color;
}
