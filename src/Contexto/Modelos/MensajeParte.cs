namespace ValdeMex.Contexto.Modelos;

/// <summary>
/// Una parte de un <see cref="MensajeContexto"/>. <see cref="Type"/> es el "type" con que se
/// guarda en content_parts: text, image, tool_call o tool_result.
/// </summary>
public abstract record MensajeParte(string Type);

public sealed record TextoParte(string Texto) : MensajeParte("text");

public sealed record ImagenParte(string Url, string? MimeType, string? Detail) : MensajeParte("image");

/// <summary>Arguments es el JSON de los argumentos como texto.</summary>
public sealed record ToolCallParte(string ToolCallId, string Name, string Arguments) : MensajeParte("tool_call");

public sealed record ToolResultParte(string ToolCallId, string Result, bool IsError) : MensajeParte("tool_result");
