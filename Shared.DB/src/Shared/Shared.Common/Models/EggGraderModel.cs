/*
 * Parses the grader's track-to-lanes text once, at construction. Null gives an empty map, a
 * repeated track throws in ToDictionary, an entry without ':' throws on track[1], and a
 * non-numeric value throws in int.Parse.
 */
using Shared.Data.Entities;

namespace Shared.Common.Models;

public class EggGraderModel(EggGrader eggGrader)
{
    /// <summary>Each track and its lanes, read from "1:1,2;2:3,4".</summary>
    public Dictionary<int, List<int>> TrackLaneMappings { get; } = (eggGrader.TrackGroupLaneMappings ?? "")
        .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(track => track.Split(':'))
        .ToDictionary(track => int.Parse(track[0]), track => track[1].Split(',').Select(int.Parse).ToList());
}
