namespace BrivoZo.Sprockets;

/// <summary>
/// Fit types
/// </summary>
public enum Fit
{
    /// <summary>
    /// None is 0, so an unset fit draws the image without any fitting.
    /// </summary>
    None     // No fit at all
,   Center   // Center image
,   Stretch  // Stretch image
,   Fill     // Fill image
,   Fit      // Maximum possible
,   Tile     // Tile image
};

/// <summary>
/// Font weights
/// </summary>
public enum FontWeight
{
    /// <summary>
    /// Light is 0, so an unset weight means Light and not Regular.
    /// </summary>
    Light      // Light
,   Semilight  // Semilight
,   Regular    // Regular
,   Semibold   // Semibold
,   Bold       // Bold
};
