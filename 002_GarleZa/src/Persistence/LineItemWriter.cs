/*
 * Renders one JSON value at a time into a reused buffer through a compact Utf8JsonWriter, then
 * copies it as a raw value into an outer writer. Begin must run first for each item: it clears the
 * buffer, writes a newline plus indentation for the given depth, and resets the inner writer so
 * the next value starts as a fresh root.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarleZa.Persistence;

internal sealed class LineItemWriter : IDisposable
{
    private readonly Utf8JsonWriter _writer;
    private readonly JsonSerializerOptions _options;
    private readonly byte[] _newLine;
    private readonly byte _indentCharacter;
    private readonly int _indentSize;
    private int _start;
    private readonly ArrayBufferWriter<byte> _buffer = new();

    internal LineItemWriter(JsonSerializerOptions options)
    {
        _options = options;
        _newLine = Encoding.UTF8.GetBytes(options.NewLine);
        _indentCharacter = (byte)options.IndentCharacter;
        _indentSize = options.IndentSize;
        _writer = new Utf8JsonWriter(_buffer, new JsonWriterOptions
        {
            Encoder = options.Encoder,
            Indented = false,
            MaxDepth = options.MaxDepth == 0 ? 64 : options.MaxDepth,
            SkipValidation = true
        });
    }

    /// <summary>
    /// Example: indent 2 with IndentSize 2 writes the newline and then 4 indent characters. _start
    /// marks where the value itself begins, so Written excludes that prefix.
    /// </summary>
    internal Utf8JsonSink Begin(int indent)
    {
        _buffer.ResetWrittenCount();
        if (indent > 0)
        {
            _buffer.Write<byte>(_newLine);
            int width = indent * _indentSize;
            _buffer.GetSpan(width).Slice(0, width).Fill(_indentCharacter);
            _buffer.Advance(width);
        }
        _start = _buffer.WrittenCount;
        _writer.Reset(_buffer);
        return new Utf8JsonSink(_writer, _options);
    }

    internal ReadOnlySpan<byte> Written()
    {
        _writer.Flush();
        return _buffer.WrittenSpan.Slice(_start);
    }

    /// <summary>
    /// Copies the whole buffer, including the newline and indentation prefix, as one raw value.
    /// </summary>
    internal void WriteTo(Utf8JsonWriter writer)
    {
        _writer.Flush();
        writer.WriteRawValue(_buffer.WrittenSpan, true);
        writer.Flush();
    }

    internal void WriteNode(Utf8JsonWriter writer, JsonNode? node)
    {
        Begin(writer.CurrentDepth);
        if (node is null) _writer.WriteNullValue();
        else node.WriteTo(_writer, _options);
        WriteTo(writer);
    }

    internal void WriteRaw(Utf8JsonWriter writer, ReadOnlySpan<byte> json)
    {
        Begin(writer.CurrentDepth);
        _buffer.Write(json);
        WriteTo(writer);
    }

    public void Dispose() => _writer.Dispose();
}
