using System.Text;
using PelmeTix.Domain;
using PelmeTix.EngineProtocol;
using PelmeTix.Geometry;

namespace PelmeTix.Engine;

/// <summary>
/// The nesting engine process that EngineProcessClient starts. <c>run</c>: one request from stdin, progress lines,
/// then one result (the line <c>stop</c> on stdin ends the work early). <c>serve</c>: one answer line per request
/// until stdin ends. Only protocol lines go to stdout; diagnostics go to stderr.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        var input = Console.OpenStandardInput();
        var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
        // Whatever else writes to the console lands on stderr.
        Console.SetOut(Console.Error);
        void Send(EngineMessage message)
        {
            lock (output)
            {
                output.Write(EngineCodec.Serialize(message) + "\n");
                output.Flush();
            }
        }
        switch (args.FirstOrDefault())
        {
            case EngineCodec.RunCommand: return Run(input, Send);
            case "serve": return Serve(input, Send);
            default:
                Console.Error.WriteLine("usage: alvovik-engine run|serve");
                return 2;
        }
    }

    private static int Run(Stream input, Action<EngineMessage> send)
    {
        try
        {
            var request = EngineCodec.TryReadRequest(input) ?? throw new EndOfStreamException(L.T("Chybí hlavička zadání."));
            var (state, header) = request;
            if (header.Language.Length > 0) L.SetLanguage(header.Language);
            using var stop = new CancellationTokenSource();
            // The client asks for an early end with the line "stop"; the rest of stdin is read for it.
            _ = Task.Run(() =>
            {
                while (EngineCodec.ReadLine(input) is { } line)
                    if (line.Trim() == EngineCodec.StopCommand) stop.Cancel();
            });
            var result = new Nester(state, header, send, stop.Token).Run();
            send(result is null
                ? new EngineMessage { Type = "cancelled" }
                : new EngineMessage { Type = "result", Result = EngineCodec.ToDto(result) });
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            send(new EngineMessage { Type = "error", Error = ex.Message });
            return 1;
        }
    }

    private static int Serve(Stream input, Action<EngineMessage> send)
    {
        while (true)
        {
            (ProjectState State, EngineRequest Header)? request;
            try
            {
                request = EngineCodec.TryReadRequest(input);
            }
            catch (Exception ex)
            {
                // A request that cannot be read leaves the stream at an unknown place: the server ends.
                Console.Error.WriteLine(ex);
                send(new EngineMessage { Type = "error", Error = ex.Message });
                return 1;
            }
            if (request is not { } read) return 0;
            var (state, header) = read;
            try
            {
                if (header.Language.Length > 0) L.SetLanguage(header.Language);
                send(header.Command == EngineCodec.NearestCommand
                    ? new EngineMessage { Type = "nearest", Nearest = Nearest(state, header) }
                    : new EngineMessage { Type = "error", Error = L.T("Neznámý příkaz enginu: {0}", header.Command) });
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                send(new EngineMessage { Type = "error", Error = ex.Message });
            }
        }
    }

    /// <summary>
    /// The free spot nearest the candidate on the request's sheet, at the candidate's angle and mirror: inside the
    /// working area and the spacing clear of the sheet's other placements (the candidate and the ignored ones left out).
    /// </summary>
    private static PointDto? Nearest(ProjectState state, EngineRequest header)
    {
        if (header.Candidate is null || header.SheetIndex < 0 || header.SheetIndex >= state.Layout.Sheets.Count) return null;
        var sheet = state.Layout.Sheets[header.SheetIndex];
        var candidate = EngineCodec.FromDto(header.Candidate);
        if (state.FindSheetStock(sheet.SheetStockId) is not { } stock || state.PlacedShape(candidate) is not { } shape)
            return null;
        var space = new SheetSpace(stock, state.Technology, state.Nesting.PartInPart);
        var skip = header.Ignore.Append(candidate.Id).ToHashSet();
        foreach (var p in sheet.Placements.Where(p => !skip.Contains(p.Id)))
            if (state.PlacedShape(p) is { } other) space.Add(other);
        var b = shape.Bounds;
        if (space.FindNearest(shape.Translated(-b.MinX, -b.MinY), b.MinX, b.MinY) is not { } spot) return null;
        return new PointDto
        {
            X = candidate.X + GeoUnits.ToMillimeters(spot.X - b.MinX),
            Y = candidate.Y + GeoUnits.ToMillimeters(spot.Y - b.MinY),
        };
    }
}
