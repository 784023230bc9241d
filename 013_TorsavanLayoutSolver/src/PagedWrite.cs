namespace Torsavan.Layout.Solver;

/// <summary>
/// Identifies which physical row store a page create or move belonged to. Stamps must never mix axes,
/// owners, or facade stores.
/// </summary>
internal enum StoreKind
{
  /// <summary>The journal's transaction-history store.</summary>
  History,

  /// <summary>The facade's committed-flags store hosted in a journal.</summary>
  ActiveFlags,

  /// <summary>Graph source block.</summary>
  GraphFrom,

  /// <summary>Graph target block.</summary>
  GraphTo,

  /// <summary>Graph weight block.</summary>
  GraphWeight,

  /// <summary>Graph ordinal block.</summary>
  GraphOrdinal,

  /// <summary>Variable-key permanence store.</summary>
  Keys,

  /// <summary>Variable-pair permanence store.</summary>
  Variables,

  /// <summary>Variable-pair index store.</summary>
  Index,
}

/// <summary>Names the kind of structural event a paged-append observer reports.</summary>
internal enum PagedWriteKind
{
  /// <summary>A genuinely new live entry was placed in a tail slot.</summary>
  EntryPlaced,

  /// <summary>An existing entry was copied into a tail slot during a replacement.</summary>
  EntryCopied,

  /// <summary>A leaf page was created.</summary>
  PageCreated,

  /// <summary>An interior node was created.</summary>
  InnerNodeCreated,

  /// <summary>The radix root was created or replaced.</summary>
  RootCreated,

  /// <summary>An unchanged reference was copied into a new path.</summary>
  ReferenceCopied,
}

/// <summary>Test-owned observer of paged-append structural events.</summary>
internal delegate void PagedWriteObserver(PagedWrite write);

/// <summary>
/// Test-owned observer of storage-facade events. Invoked with the store kind, the event kind, and a
/// kind-dependent value: the entry count for a copy-forward, the new capacity for a resize.
/// </summary>
internal delegate void StorageObserver(StoreKind store, StorageEvent kind, long value);

/// <summary>Names the kind of event a storage-facade observer reports.</summary>
internal enum StorageEvent
{
  /// <summary>A store copied forward to a larger capacity, with the entry count copied.</summary>
  EntriesCopied,

  /// <summary>A bounded store's capacity changed, with the new capacity.</summary>
  Resized,
}

/// <summary>
/// One structural event observed during a paged append: the store, the event kind, the page level,
/// the router-key range the path covers, and the source page a copy originated from.
/// </summary>
internal readonly record struct PagedWrite(StoreKind Store, PagedWriteKind Kind, int Level,
    long First, long End, long Source, bool Replaced);
