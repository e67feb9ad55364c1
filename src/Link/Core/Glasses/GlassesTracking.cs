namespace Link.Core.Glasses;

/// <summary>How a model tracks the head (and hands). The page code and the analytics code name the same three
/// kinds differently, so each kind has both spellings with one value.</summary>
public enum GlassesTracking
{
    /// <summary>6DoF head with hand tracking from the glasses' own cameras.</summary>
    SixDof = 1, SixDofHands = SixDof,
    /// <summary>3DoF from the glasses' own IMU fusion.</summary>
    Rotational3 = 2, ThreeDofGlasses = Rotational3,
    /// <summary>3DoF computed on the PC from raw sensor data.</summary>
    Rotational0 = 3, ThreeDof = Rotational0,
}
