/// <summary>
/// Names three joystick modes, which serialized fields store by position.
/// </summary>
public enum JoystickType { Fixed, Floating, Dynamic }
