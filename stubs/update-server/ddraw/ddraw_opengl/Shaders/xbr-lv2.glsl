// placeholder de shader del wrapper OpenGL
void main() {}
