#version 120
// The vertex stage every sprite shader shares: position, texture coordinate and ink pass through.
void main()
{
    gl_Position = ftransform();
    gl_TexCoord[0] = gl_MultiTexCoord0;
    gl_FrontColor = gl_Color;
}
