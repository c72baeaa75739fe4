/*
 * Holds one annotation as an immutable positional record, so entries with identical values compare
 * equal.
 */
namespace ValbeRia.States
{
  /// <summary>
  /// Kind and the colours are plain strings, not validated here.
  /// </summary>
  public record CaptureAnnotationEntry(
    string Kind,
    double CanvasWidth,
    double CanvasHeight,
    double StartX,
    double StartY,
    double EndX,
    double EndY,
    double PositionX,
    double PositionY,
    double StrokeThickness,
    double HeadSize,
    double FontSize,
    string StrokeColor,
    string FillColor,
    string FontColor,
    string FontFamily,
    string Text
  );
}
