// Parses the text given on the command line with a grammar written in the meta grammar's text,
// and prints the XML that the grammar's output markup builds.
using Obledor.PEG;
using Obledor.PEG.Grammars;
using Obledor.PEG.Importers;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <grammar file> <input text>");
    return 2;
}

var grammarFile = Path.GetFullPath(args[0]);
var meta = new SimpleMetaGrammar { FileResolver = new DefaultFileResolver(Path.GetDirectoryName(grammarFile)) };
var grammar = meta.Parse(File.ReadAllText(grammarFile));
if (!grammar.Success)
    return Fail(grammarFile, grammar.ErrorMessages);

var importer = new XmlGrammarImporter<Token>();
importer.Import(grammar.Value);
var result = importer.Parse(args[1]);
if (!result.Success)
    return Fail("input", result.ErrorMessages);

Console.WriteLine(result.Value);
return 0;

static int Fail(string source, ErrorMessageList<Token> errors)
{
    foreach (var line in (errors ?? new()).Select(e => $"{source}: {e.Error} at line {e.Token.Line}, column {e.Token.Column}").Distinct())
        Console.Error.WriteLine(line);
    return 1;
}
