/*
 * Splits text holding one or more concatenated X12 interchanges into records that keep each
 * interchange's raw text and its parsed envelope data. Split reads the delimiters from the
 * fixed-width ISA header and uses FindSegment to locate the matching IEA. It then walks the
 * segments between them as a state machine over GS/ST/SE/GE, checking control numbers and counts.
 * Any structural error throws InvalidDataException, so a caller gets either every interchange or
 * none.
 */
using ElriTec.Shared;

namespace ElriTec.Gateway.Agent;

/// <summary>Represents one complete X12 interchange, including its original separators and control numbers.</summary>
public sealed record X12Interchange(string Payload, X12InterchangeContext Context)
{
    public string SenderId => Context.SenderId;
    public string ReceiverId => Context.ReceiverId;
    public string ControlNumber => Context.ControlNumber;
    public IReadOnlyList<string> TransactionSets => Context.FunctionalGroups.SelectMany(group => group.TransactionSets).Select(transaction => transaction.IdentifierCode).ToArray();
}

/// <summary>Validates and exactly partitions concatenated ISA/IEA interchanges.</summary>
public static class X12InterchangeSplitter
{
    public static IReadOnlyList<X12Interchange> Split(string input)
    {
        var data = input.TrimStart('\uFEFF', '\r', '\n', ' ', '\t');
        var result = new List<X12Interchange>();
        for (var start = 0; start < data.Length;)
        {
            while (start < data.Length && char.IsWhiteSpace(data[start])) start++;
            if (start == data.Length) break;
            // The ISA segment is fixed-width, 106 characters including its terminator, so the
            // element separator sits at offset 3 and the segment terminator at offset 105.
            if (data.Length - start < 106 || !data.AsSpan(start).StartsWith("ISA", StringComparison.Ordinal)) throw new InvalidDataException("X12 file must start each interchange with a complete ISA segment.");
            var element = data[start + 3];
            var terminator = data[start + 105];
            // An element separator equal to the terminator would make segment splits and element
            // splits indistinguishable.
            if (element == terminator || char.IsWhiteSpace(terminator)) throw new InvalidDataException("X12 ISA delimiters are invalid.");
            var interchangeEnd = FindSegment(data, start + 106, terminator, "IEA", element);
            if (interchangeEnd < 0) throw new InvalidDataException("X12 interchange is missing IEA.");
            // The slice ends just past the IEA terminator, so Payload keeps the original
            // separators and line breaks of this interchange only.
            var raw = data[start..interchangeEnd];
            // Line breaks after terminators are stripped from each segment start, and empty
            // trailing pieces are dropped.
            var segments = raw.Split(terminator, StringSplitOptions.RemoveEmptyEntries)
                .Select(segment => segment.TrimStart('\r', '\n', ' ', '\t'))
                .Where(segment => segment.Length > 0)
                .Select(segment => segment.Split(element, StringSplitOptions.None))
                .ToArray();
            var isa = segments[0];
            var iea = segments[^1];
            // A standard ISA has 16 elements, giving 17 pieces with the tag, and ISA13 must equal
            // IEA02.
            if (isa.Length != 17 || iea.Length < 3 || iea[0] != "IEA" || isa[13] != iea[2]) throw new InvalidDataException("X12 ISA/IEA control numbers do not match.");
            var transactionSets = new List<string>();
            var groups = new List<X12FunctionalGroupContext>();
            var groupCount = 0;
            string? groupControl = null, functionalCode = null, appSender = null, appReceiver = null, date = null, time = null, responsibleAgency = null, version = null;
            List<X12TransactionSetContext>? transactions = null;
            string? transactionControl = null;
            var groupTransactions = 0;
            var transactionSegments = 0;
            // Segments other than GS, ST, SE and GE fall through the switch, but inside an open
            // transaction they still count toward the SE total.
            foreach (var segment in segments.Skip(1).SkipLast(1))
            {
                if (transactionControl != null) transactionSegments++;
                switch (segment[0])
                {
                    case "GS":
                        if (groupControl != null || segment.Length < 9) throw new InvalidDataException("X12 GS group is invalid.");
                        functionalCode = segment[1]; appSender = segment[2]; appReceiver = segment[3]; date = segment[4]; time = segment[5]; groupControl = segment[6]; responsibleAgency = segment[7]; version = segment[8];
                        transactions = [];
                        groupCount++; groupTransactions = 0;
                        break;
                    case "ST":
                        if (groupControl == null || transactionControl != null || segment.Length < 3) throw new InvalidDataException("X12 ST transaction is invalid.");
                        transactionControl = segment[2];
                        // Counting starts at 1 for ST, and SE itself is counted before its case
                        // runs, so ST, three body segments and SE give 5, which SE01 must state.
                        transactionSegments = 1;
                        transactionSets.Add(segment[1]);
                        transactions!.Add(new(segment[1], segment[2], segment.Length > 3 && !string.IsNullOrWhiteSpace(segment[3]) ? segment[3] : null));
                        groupTransactions++;
                        break;
                    case "SE":
                        if (transactionControl == null || segment.Length < 3 || transactionControl != segment[2] || !int.TryParse(segment[1], out var declaredSegments) || declaredSegments != transactionSegments) throw new InvalidDataException("X12 ST/SE segment count or control number is invalid.");
                        transactionControl = null;
                        break;
                    case "GE":
                        // A group must hold at least one transaction, GE01 must equal that count,
                        // and GE02 must match GS06.
                        if (groupControl == null || transactionControl != null || segment.Length < 3 || groupControl != segment[2] || !int.TryParse(segment[1], out var declaredTransactions) || declaredTransactions != groupTransactions || groupTransactions == 0) throw new InvalidDataException("X12 GS/GE group count or control number is invalid.");
                        groups.Add(new(functionalCode!, appSender!, appReceiver!, date!, time!, groupControl, responsibleAgency!, version!, transactions!));
                        groupControl = null; functionalCode = appSender = appReceiver = date = time = responsibleAgency = version = null; transactions = null;
                        break;
                }
            }
            // Parsing must end with no open group or transaction and at least one ST overall, and
            // IEA01 must equal the number of GS groups seen.
            if (groupControl != null || transactionControl != null || transactionSets.Count == 0 || !int.TryParse(iea[1], out var declaredGroups) || declaredGroups != groupCount) throw new InvalidDataException("X12 interchange has incomplete groups or an invalid IEA count.");
            result.Add(new(raw, new(isa[1].Trim(), isa[3].Trim(), isa[5].Trim(), isa[6].Trim(), isa[7].Trim(), isa[8].Trim(), isa[9].Trim(), isa[10].Trim(), isa[11], isa[12].Trim(), isa[13].Trim(), isa[14].Trim(), isa[15].Trim(), isa[16], groups)));
            // The next search starts right after this IEA terminator; whitespace before the next
            // ISA is skipped at the top of the loop.
            start = interchangeEnd;
        }
        // Input that is empty or only whitespace ends here.
        if (result.Count == 0) throw new InvalidDataException("X12 file contains no interchange.");
        return result;
    }

    /// <summary>
    /// Returns the index just past the terminator of the first segment that starts with the name
    /// followed by the element separator, or -1 when no such segment is terminated.
    /// </summary>
    private static int FindSegment(string data, int start, char terminator, string name, char element)
    {
        for (var s = start; s < data.Length; s++)
        {
            while (s < data.Length && char.IsWhiteSpace(data[s])) s++;
            var end = data.IndexOf(terminator, s);
            if (end < 0) break;
            if (data.AsSpan(s, end - s).StartsWith($"{name}{element}", StringComparison.Ordinal)) return end + 1;
            // Set to the terminator position; the loop increment then steps past it.
            s = end;
        }
        return -1;
    }
}
