using System.Text.Json;

namespace CysaLix;

public readonly record struct RectangleD(double X, double Y, double Width, double Height);
