/*
 * Immutable camera keyframe: a time, a 2D position offset and a scale.
 */
namespace ObraTra.Mechanics.Animation;

public readonly record struct XCskinCameraFrame(
    float Time,
    Godot.Vector2 PositionOffset,
    float Scale);
