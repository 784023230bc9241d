using System.Collections.Generic;

namespace Torsavan.Product.Core.Ai.Models.Document;

/// <summary>
/// Représentation logique du diagramme construite depuis le modèle sémantique.
/// Sert de point d'entrée au moteur de layout et aux handlers de transactions.
/// </summary>
public sealed record Logical(
    IReadOnlyList<LogicalNode> Nodes,
    IReadOnlyList<LogicalEdge> Edges,
    IReadOnlyList<LogicalGroup> Groups,
    LogicalContext? Context = null);
