/*
 * Holds one board node record with its grid position, grade, type, key and integer value.
 */
namespace AionDPS.Aion2.Protocol;

public sealed record Aion2DaevanionNode(
    int Id,
    int Board,
    int Row,
    int Col,
    string Grade,
    string Type,
    string Key,
    int Value);
