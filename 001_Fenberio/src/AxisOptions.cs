/// <summary>
/// Selects which axes apply: both, only horizontal, or only vertical.
/// </summary>
public enum AxisOptions { Both, Horizontal, Vertical }
