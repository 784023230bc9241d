/*
 * A schema member's name, class, presence and kind, with optional nested members.
 */
using System.Text.Json;
using System.Text.Unicode;

namespace Torsavan.Layout.Scoring;

internal sealed record SchemaMember(
    string Name,
    MemberClass Class,
    MemberPresence Presence,
    MemberKind Kind,
    SchemaMember[]? Members);
