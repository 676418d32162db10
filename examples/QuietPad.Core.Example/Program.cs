// The Core's example: opens a text file, shows the first match, replaces every match and saves the file
// back in the encoding and line ending it had.
// Use: dotnet run --project examples/QuietPad.Core.Example -- FILE PATTERN REPLACEMENT [--regex]
using QuietPad.Core;

if (args.Length < 3)
{
    Console.Error.WriteLine("Use: QuietPad.Core.Example FILE PATTERN REPLACEMENT [--regex]");
    return 2;
}
var decoded = TextFileCodec.Decode(File.ReadAllBytes(args[0]));
Console.WriteLine($"Encoding: {TextFileCodec.DisplayName(decoded.Encoding)}, line ending: {TextFileCodec.DisplayName(decoded.LineEnding)}");

var query = new SearchQuery(args[1], args.Contains("--regex") ? SearchMode.RegularExpression : SearchMode.Normal);
if (TextSearch.Validate(query) is { } error)
{
    Console.WriteLine(error);
    return 1;
}
if (TextSearch.FindNext(decoded.Text, query, 0) is { } match)
{
    var (line, column) = TextNavigation.GetLineColumn(decoded.Text, match.Index);
    Console.WriteLine($"First match: line {line}, column {column}");
}
var text = TextSearch.ReplaceAll(decoded.Text, query, args[2], out int count);
Console.WriteLine($"Replaced: {count}");
File.WriteAllBytes(args[0], TextFileCodec.Encode(text, decoded.Encoding, decoded.LineEnding));
return 0;
