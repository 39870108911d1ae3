/*
 * Pairs an XML file path with a flag saying whether it succeeded.
 */
namespace KsefAPI.Visualization;

/// <summary>
/// As a record, two results are equal when both path and flag match.
/// </summary>
public sealed record PdfRenderResult(string XmlPath, bool Success);
