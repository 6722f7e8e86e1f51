/// <summary>
/// Encoder lifecycle stages and, separately, four ordered quality levels.
/// </summary>
public enum EncoderState
{
    Idle = 0,
    Starting = 1,
    Running = 2,
    Paused = 3,
    Stopped = 4,
}

public enum QualityLevel
{
    Low = 0,
    Medium = 1,
    High = 2,
    Ultra = 3,
}
