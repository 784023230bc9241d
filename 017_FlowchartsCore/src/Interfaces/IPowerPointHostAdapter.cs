/*
 * Gathers every host presentation operation the flowchart core uses into one interface. It also
 * inherits window, drag, helper-shape, screen-bounds, selection-clearing and shape-color
 * contracts. Its members cover coordinate conversion, shape creation and geometry, companion
 * icons, selection and clipboard, z-order, connectors and their labels, slide and presentation
 * scope, deck properties and events, swimlanes, groups and no-wrap text fitting. Shapes are
 * addressed by name, by numeric shape id in the ById members, or by top-level slide index in the
 * range members. Many members report trouble through a bool, a nullable result or a Try pattern
 * with out values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Flowcharts.Core.Models;
using Flowcharts.Core.ZOrder;
using Torsavan.Product.Core.Connectors;
using Torsavan.Product.Core.Interfaces;
using Torsavan.Product.Core.Models;

namespace Flowcharts.Core.Interfaces
{
    /// <summary>
    /// Signature of NodeCreatedHook: it receives the created node's shape type plus flags for label
    /// presence, action start and template origin.
    /// </summary>
    public delegate void NodeCreatedHandler(FlowchartShapeType shapeType,
        bool labelPresent,
        bool isActionStart,
        bool isTemplateShape); 

    /// <summary>
    /// Because the interface inherits IDisposable, whoever holds the adapter is responsible for
    /// disposing it.
    /// </summary>
    public interface IPowerPointHostAdapter : IDisposable,
        IApplicationWindow,
        IDragAdapter,
        IHelperShapeSupport,
        IShapeScreenBoundsProvider,
        ISelectionClearer,
        IShapeColorReader
    {
        bool TryProbeActiveWindow();
        /// <summary>
        /// Both hooks are settable and nullable, so each stays null until a caller assigns it;
        /// CurrentAiTurnToken is a factory that yields an opaque object or null.
        /// </summary>
        NodeCreatedHandler? NodeCreatedHook { get; set; }
        Func<object?>? CurrentAiTurnToken { get; set; }
        /// <summary>
        /// Returns a handle that ends the create batch when it is disposed, so wrapping the
        /// creations in a using block keeps the batch scoped.
        /// </summary>
        IDisposable BeginCreateBatch(ShapeCreateOrigin origin);
        int GetActiveSlideIndex();
        /// <summary>
        /// Takes a native frame handle and its caption; BoundInteractionFrame reports the bound
        /// handle back as nint.
        /// </summary>
        bool BindInteractionWindowByCaption(nint frameWindow, string frameWindowTitle);
        bool TryBindInteractionWindowToMainFrame();
        nint BoundInteractionFrame { get; }
        (float width, float height)? TryGetSlideDimensions();
        (string enginePath, string version)? TryGetHostVersion();
        string? GetShapeFontName(string shapeName);
        float? GetShapeFontSize(string shapeName);
        /// <summary>
        /// Batch form of the single-shape font reads: one call over a collection of names yields a
        /// dictionary with string keys.
        /// </summary>
        IReadOnlyDictionary<string, ShapeTextFont> GetShapeTextFonts(IReadOnlyCollection<string> shapeNames);
        /// <summary>
        /// String tag pair: the getter can return null and the setter reports a bool.
        /// </summary>
        string? GetShapeTag(string shapeName, string tagKey);
        bool SetShapeTag(string shapeName, string tagKey, string value);
        FlowchartShapeStyleUpdate GetShapeInheritableTextStyle(string shapeName);
        (float xPt, float yPt) ScreenPixelsToPoints(float pxX, float pxY);
        (float x, float y)? PointsToScreenPixelsViaCache(float ptX, float ptY);
        bool TrackViewOrigin();
        /// <summary>
        /// The result is nullable, so a caller must handle a zoom value that cannot be read.
        /// </summary>
        int? TryGetActiveSlideZoom();
        void InvalidateCoordinateCache();
        bool IsSlidePaneActive();
        /// <summary>
        /// Takes a derive callback that returns bool and reports its own bool result.
        /// </summary>
        bool TryBorrowSlidePaneForDerive(Func<bool> derive);
        bool TryPrepareSlideCoordinatesForGesture();
        /// <summary>
        /// Raw host application object typed as object?; it may be null.
        /// </summary>
        object? ApplicationComObject { get; }
        bool IsFormatPainterActive();
        bool IsSlideShowActive();
        /// <summary>
        /// The created name comes back as a nullable string, so callers check for null before using
        /// it.
        /// </summary>
        string? CreateAutoShape(ShapeCreateRequest request);
        void MoveShape(string name, float x, float y);
        /// <summary>
        /// Both move variants return void, so neither signals failure through a return value.
        /// </summary>
        void MoveShapeOrThrow(string name, float x, float y);
        void ResizeShape(string name, float width, float height);
        int ApplyShapeGeometries(IReadOnlyList<ShapeGeometryOp> ops);
        void RepositionCompanionIconsForMovedShapes(IReadOnlyCollection<string> movedShapeIds);
        /// <summary>
        /// Takes each parent's bounds from before the resize, keyed by shape id, as a RectangleF.
        /// </summary>
        void RescaleCompanionIconsForResizedShapes(
            IReadOnlyDictionary<string, RectangleF> originalParentBoundsById);
        IReadOnlyList<CompanionIconInfo> GetCompanionIconsFor(
            IReadOnlyCollection<string> parentShapeIds);
        RectangleF? GetCompanionIconRect(string parentShapeId);
        int CleanupOrphanCompanionIcons();
        int EnsureCompanionIconsFor(IReadOnlyList<string> shapeNames);
        /// <summary>
        /// Icon name, SVG markup, scale and point size are all nullable parameters.
        /// </summary>
        bool SetShapeIcon(string shapeId, string? iconName, string? svg,
            IconPosition position, float? iconScale, float? iconSizePt);
        bool SetShapeIconPosition(string shapeId, IconPosition position);
        bool RecolorShapeIcon(string shapeId);
        string? GetIconTintSourceColor(string shapeId);
        string? GetIconLabelSignature(string shapeId);
        bool RefitShapeIcon(string shapeId);
        int RecolorAllCompanionIcons();
        bool SetShapeContentMode(string shapeId, ShapeContentMode mode);
        bool SetShapeIconSize(string shapeId, float sizePt);
        /// <summary>
        /// Unlike SetShapeIconSize, this member takes a nullable size.
        /// </summary>
        bool PreviewShapeIconSize(string shapeId, float? sizePt);
        ShapeIconState? GetShapeIconState(string shapeId);
        IReadOnlyList<ExistingShapeInfo> GetAllFlowchartShapes();
        IReadOnlyList<string> GetFlowchartShapeIds();
        IReadOnlyList<FlowchartShapeAnchorData> GetFlowchartShapeAnchorData();
        /// <summary>
        /// Maps each shape name to its position, its size in points and its rotation as a
        /// five-float tuple.
        /// </summary>
        IReadOnlyDictionary<string, (float ptX, float ptY, float widthPt, float heightPt, float rotation)>
            GetAllProductShapePositionsForSync();
        ShapePositionSyncSnapshot GetShapePositionSyncSnapshot();
        bool ResetShapeRotation(string name);
        /// <summary>
        /// The optional onWillMutate callback defaults to null.
        /// </summary>
        bool ResetLabelFlip(string name, Action? onWillMutate = null);
        string? GetShapeLiveText(string shapeName);
        /// <summary>
        /// Returns image bytes at the requested pixel size, or null.
        /// </summary>
        byte[]? ExportShapeAsBitmap(string shapeName, int widthPx, int heightPx);
        IReadOnlyList<string> GetShapeNames();
        /// <summary>
        /// Nullable counterpart of GetShapeNames, where null is a separate outcome from an empty
        /// list.
        /// </summary>
        IReadOnlyList<string>? TryGetCompleteShapeNames();
        bool HasReadableSlide();
        IReadOnlyList<TabCycleStop> GetTabCycleStops();
        /// <summary>
        /// Index-based pair: one reads the selected shape's z-order index as a nullable int and the
        /// other selects a shape by such an index.
        /// </summary>
        int? GetSelectedShapeZOrderIndex();
        void SelectShapeByZOrderIndex(int zOrderIndex);
        IReadOnlyList<string> GetSelectedShapeNames();
        /// <summary>
        /// Try form of GetSelectedShapeNames, where the bool tells whether the out list could be
        /// read.
        /// </summary>
        bool TryGetSelectedShapeNames(out IReadOnlyList<string> names);
        string? GetSelectedChildShapeName();
        IReadOnlyList<string> GetSelectedGroupedShapeNames();
        bool SubSelectGroupChild(string childName);
        bool IsPptInTextEditMode();
        string? GetTextEditShapeName();
        void CollapseTextSelectionAt(float slideX, float slideY);
        /// <summary>
        /// Undo and redo return bool, and IsRedoAvailable lets a caller check before calling
        /// TryRedo.
        /// </summary>
        bool TryUndo();
        bool TryRedo();
        bool IsRedoAvailable();
        bool EnterTextEditMode(string shapeName);
        bool RenameShape(string oldName, string newName);
        bool SelectShape(string name);
        bool DeleteShape(string name);
        bool SetShapeVisible(string name, bool visible);
        bool? IsShapeVisible(string name);
        /// <summary>
        /// Both unhide members return an int rather than a bool.
        /// </summary>
        int UnhideHiddenShapesWithPrefix(string prefix);
        int UnhideHiddenConnectorLabels();
        int CleanupDuplicateConnectors();
        ClipboardSelection GetClipboardSelection();
        IReadOnlyList<SlideShapeEntry> GetSlideShapeEntries();
        /// <summary>
        /// Range members address shapes by top-level slide index rather than by name; copy, cut and
        /// delete return bool, while the move returns a RangeMoveResult.
        /// </summary>
        bool CopyShapeRange(IReadOnlyList<int> topLevelIndices);
        bool CutShapeRange(IReadOnlyList<int> topLevelIndices);
        bool DeleteShapeRange(IReadOnlyList<int> topLevelIndices);
        bool CopyPowerPointSelection();
        IReadOnlyList<string> PasteClipboard();
        /// <summary>
        /// The Pt suffix on the deltas marks them as points.
        /// </summary>
        RangeMoveResult MoveShapeRangeByDelta(IReadOnlyList<int> topLevelIndices, float deltaXPt, float deltaYPt);
        int SendConnectorsToStackFloor(IReadOnlyList<string> connectorNames);
        /// <summary>
        /// The additive selectors take a collection of shape ids and return an int.
        /// </summary>
        int SelectInternalConnectorsAdditive(
            IReadOnlyCollection<string> selectedShapeIds);
        int SelectCompanionIconsAdditive(IReadOnlyCollection<string> selectedShapeIds);
        int SelectShapesOnly(IReadOnlyCollection<string> shapeIds);
        IReadOnlyList<FlowchartNodeScopeEntry> GetFlowchartNodeScopeEntries();
        /// <summary>
        /// SendToBack has two overloads, one for a single name and one for a list.
        /// </summary>
        void BringToFront(string name);
        void SendToBack(string name);
        void SendToBack(IReadOnlyList<string> names);
        SelectionZOrderSnapshot ReadSelectionZOrder();
        void SetPushedToBackMark(string name, bool marked);
        bool IsBuriedUnderAnotherShapeAt(string name, int screenX, int screenY);
        bool CreateFreeformConnector(ConnectorCreateRequest request);
        /// <summary>
        /// Restyling can also rename the connector: it takes the current name, a new name, a dash
        /// style and integer start and end arrow codes.
        /// </summary>
        bool RestyleConnector(
            string currentName,
            string newName,
            ConnectorDashStyle dash,
            int startArrowCode,
            int endArrowCode);
        IReadOnlyList<PointF> GetConnectorVertices(string name);
        /// <summary>
        /// Three-way answer: true, false or null.
        /// </summary>
        bool? ConnectorHasOnlyStraightSegments(string name);
        ConnectorLineSnapshot? ReadConnectorLineStrict(string name);
        IReadOnlyList<string> GetSlideStackOrder();
        bool PlaceShapeDirectlyAbove(string name, string belowName);
        string? GetShapeAlternativeText(string name);
        bool SetShapeAlternativeText(string name, string altText);
        /// <summary>
        /// Returns every connector's vertex list in one call, keyed by name.
        /// </summary>
        IReadOnlyDictionary<string, IReadOnlyList<PointF>> GetAllConnectorVertices();
        ConnectorAppearance GetConnectorAppearance(string shapeName);
        bool CreateConnectorLabel(ConnectorLabelCreateRequest request);
        /// <summary>
        /// Returns a nullable int, unlike CreateConnectorLabel, which returns a bool.
        /// </summary>
        int? CreateEmptyConnectorLabel(ConnectorLabelCreateRequest request);
        bool RefitConnectorLabelToText(int shapeId);
        bool SizeConnectorLabelToTextById(int shapeId);
        /// <summary>
        /// The four-way BlankLabelRemoval result separates a label kept because it has text from
        /// one left alone and from a failure.
        /// </summary>
        BlankLabelRemoval DeleteConnectorLabelIfBlank(int shapeId);
        bool PlaceCaretAtTextEndById(int shapeId);
        bool UpdateConnectorLabelText(string labelName, string newText);
        string? ReadConnectorLabelText(string labelName);
        (float width, float height)? TryReadShapeSize(string shapeName);
        IReadOnlyList<ExistingConnectorLabelInfo> GetAllConnectorLabels();
        bool TryGetAllConnectorLabels(
            out IReadOnlyList<ExistingConnectorLabelInfo> labels);
        /// <summary>
        /// Id-based variants that mirror name-based members by addressing a shape through its
        /// numeric id.
        /// </summary>
        bool DeleteShapeById(int shapeId);
        bool RenameShapeById(int shapeId, string newName);
        bool SetShapeVisibleById(int shapeId, bool visible);
        bool MoveShapeById(int shapeId, float x, float y);
        bool EnterTextEditModeById(int shapeId);
        bool UpdateConnectorLabelTextById(int shapeId, string newText);
        ConnectorLabelStyleInfo GetConnectorLabelStyleInfo(string labelName);
        bool ClampLabelWidthIfExceeded(string labelName, float maxWidth);
        /// <summary>
        /// The mode selects WidenBox or ShrinkText, and beforeFirstWrite is an optional callback
        /// that defaults to null.
        /// </summary>
        bool FitConnectorLabelWords(int shapeId,
            ConnectorLabelWordFitMode mode,
            Action? beforeFirstWrite = null);
        bool SetConnectorLabelWidth(string labelName, float widthPt);
        float? GetConnectorLabelMinimumWidth(string labelName);
        /// <summary>
        /// Takes an optional map from a string tuple of font, bold, italic and underline to a
        /// float, plus the same optional beforeFirstWrite callback, and returns an int.
        /// </summary>
        int ApplyConnectorLabelCompression(
            float fontSizePt,
            float boxScale,
            IReadOnlyDictionary<(string font, string bold, string italic, string underline),
                float>? authoredFontByLabel = null,
            Action? beforeFirstWrite = null);
        ShapeDuplicateResult DuplicateShape(string sourceName);
        /// <summary>
        /// Overload that takes an explicit offset in points for the copy.
        /// </summary>
        ShapeDuplicateResult DuplicateShape(string sourceName, float offsetPtX, float offsetPtY);
        /// <summary>
        /// Reports each rename as an (OldName, NewName) pair.
        /// </summary>
        IReadOnlyList<(string OldName, string NewName)> RenameDuplicateFlowchartShapes();
        int DeleteDuplicateNamedConnectorArtifacts();
        Torsavan.Product.Core.Models.PresentationTheme GetPresentationTheme();
        void UpdateShapeStyle(string shapeName, FlowchartShapeStyleUpdate update);
        bool SetNodeFontSize(string shapeName, float fontSizePt, FontSizeWriter writer);
        void ResetShapeColorsToTheme(IReadOnlyList<string> shapeNames);
        int ApplyThemeColorsToAllFlowchartShapesOnSlide();
        string? ReadShapeLabel(string name);
        bool UpdateShapeLabel(string name, string newText);
        FlowchartShapeType? ReadShapeType(string name);
        (float width, float height)? GetShapeSize(string name);
        bool RetypeShape(string name, FlowchartShapeType newType);
        FlowchartDiagramSettings GetDiagramSettings();
        bool SetDiagramSettings(FlowchartDiagramSettings settings);
        string? GetActiveSlideId();
        /// <summary>
        /// Opens a scope that is closed by disposing the returned handle; the overload adds a
        /// nullable presentation token, and the next two members read the current scope.
        /// </summary>
        IDisposable BeginSlideRenderScope(string slideId);
        IDisposable BeginSlideRenderScope(string slideId, string? presentationToken);
        bool IsInSlideRenderScope();
        string? GetRenderScopeSlideId();
        void SetAiTurnOriginPresentation(string? presentationToken);
        string? GetAiTurnOriginPresentationToken();
        int? GetSlideIndex(string slideId, string? presentationToken);
        string? GetActivePresentationToken();
        string? GetTargetPresentationPath();
        int? GetSlideCount();
        /// <summary>
        /// withNodeNames chooses whether node names are gathered for each slide.
        /// </summary>
        IReadOnlyList<DeckSlideInfo> EnumerateDeckSlides(bool withNodeNames);
        /// <summary>
        /// Each match carries a slide id, a presentation token and a slide number.
        /// </summary>
        IReadOnlyList<(string slideId, string presentationToken, int slideNumber)>
            FindSlidesWithTag(string tagKey, string tagValue);
        IReadOnlyList<string> GetShapeNamesStrict();
        /// <summary>
        /// Three presentation events backed by an explicit pair of subscribe and unsubscribe
        /// members.
        /// </summary>
        event Action<PresentationEventInfo>? PresentationSaved;
        event Action<PresentationEventInfo>? PresentationClosed;
        event Action<PresentationEventInfo>? PresentationClosedFinal;
        void SubscribePresentationEvents();
        void UnsubscribePresentationEvents();
        /// <summary>
        /// Reading a deck property uses the Try pattern with a nullable out value, writing accepts
        /// null, and CanPersistDeckProperty is a separate bool check.
        /// </summary>
        bool TryGetDeckProperty(string key, out string? value);
        bool SetDeckProperty(string key, string? value);
        bool CanPersistDeckProperty();
        bool TryOpenPresentation(string filePath);
        bool IsIdleAtStartScreen();
        InsertedSlide InsertBlankSlideAfterActiveAndActivate();
        void RemoveSlideAt(int slideIndex);
        bool DeleteSlideById(string slideId, string? presentationToken);
        void GotoSlide(int slideIndex);
        bool TryGotoSlideById(string slideId);
        string? GetSlideTag(string tagKey);
        (float left, float right, float top, float bottom)? GetShapeTextMargins(string shapeName);
        bool SetShapeTextMargins(string shapeName, float left, float right, float top, float bottom);
        bool SetSlideTag(string tagKey, string value);
        bool DeleteSlideTag(string tagKey);
        string CreateFlowchartSubgraph(SubgraphCreateRequest request);
        IReadOnlyList<ExistingSubgraphInfo> GetAllSubgraphs();
        string CreateSwimlane(SwimlaneCreateRequest request);
        IReadOnlyList<ExistingSwimlaneInfo> GetAllSwimlanes();
        bool TryGetAllSwimlanes(out IReadOnlyList<ExistingSwimlaneInfo> lanes);
        void EnforceContainerZOrder();
        string CreateFlowchartGroup(GroupCreateRequest request);
        IReadOnlyList<ExistingGroupInfo> GetAllGroups();
        string GroupShapes(IReadOnlyList<string> shapeIds);
        IReadOnlyList<string> UngroupShape(string groupName);
        IReadOnlyList<string> UngroupShapes(IReadOnlyList<string> groupNames);
        IReadOnlyList<string> GetNativeGroupChildIds(string shapeName);
        (string Name, IReadOnlyList<string> ChildIds)? GetNativeGroupDragInfo(string shapeName);
        RectangleF? GetShapeSlideBounds(string shapeName);
        void ApplyResizeGeometry(string shapeName, float leftPt, float topPt, float widthPt, float heightPt);
        /// <summary>
        /// Cycling returns a string-to-string map over the given lanes, and each of the following
        /// setters returns a string.
        /// </summary>
        IReadOnlyDictionary<string, string> CycleLaneAccent(IReadOnlyList<string> laneNames);
        string SetLaneAccent(string laneName, int accentSlot);
        /// <summary>
        /// Colors are passed as BGR integers.
        /// </summary>
        string SetLaneFillColor(string laneName, int fillBgr);
        string SetLaneBorderColor(string laneName, int borderBgr);
        string SetLaneTextColor(string laneName, int textBgr);
        string? GetLaneFillColor(string laneName);
        LaneStyleSnapshot GetLaneStyleSnapshot(string laneName);
        bool RefitLaneGroupChildren(string laneName, Action? onBeforeFirstMutation = null);
        string UpdateSwimlaneHeaderPosition(string laneName, SwimlaneHeaderPos newHeaderPos);
        string SetLaneHeaderBand(string laneName, float headerBandPt);
        bool FitLaneHeaderBand(string laneName, float headerBandPt);
        float? GetLaneHeaderBand(string laneName, SwimlaneHeaderPos headerPos);
        string NormalizeLaneHeaderBand(string laneName);
        /// <summary>
        /// The out values give the header position, the current band and the lane's short side in
        /// points, the two screen endpoints of the separator line, and one outer screen point.
        /// </summary>
        bool TryGetLaneHeaderResizeArmInfo(
            string laneName,
            out SwimlaneHeaderPos hdrPos,
            out float currentBandPt,
            out float laneShortDimPt,
            out int sepScreenX1,
            out int sepScreenY1,
            out int sepScreenX2,
            out int sepScreenY2,
            out int outerScreenX,
            out int outerScreenY);
        string UpdateSwimlaneLabel(string laneName, string newLabel);
        bool SetSwimlaneHeaderFontSize(string laneName, float fontSizePt);
        /// <summary>
        /// Hit-tests the header separator within a tolerance in screen pixels and, on a hit,
        /// reports the header position and the current band.
        /// </summary>
        bool TryGetLaneHeaderSeparatorHit(string laneName, int screenX, int screenY, int toleranceScreenPx,
            out SwimlaneHeaderPos hdrPos, out float currentBandPt);
        bool TryGetLaneHeaderSeparatorLine(string laneName, out SwimlaneHeaderPos hdrPos,
            out int screenX1, out int screenY1, out int screenX2, out int screenY2);
        string? GetLaneAtScreenPoint(int screenX, int screenY);
        /// <summary>
        /// insetPx defaults to 0.
        /// </summary>
        string? GetSwimlaneHeaderAtScreenPoint(int screenX, int screenY, int insetPx = 0);
        bool EnterSwimlaneHeaderTextEdit(string laneName);
        string? SyncSwimlaneHeaderTextIntoName(string laneName);
        /// <summary>
        /// Try pattern with two outs: a nullable lane name and whether editing continued in the
        /// header.
        /// </summary>
        bool TryMigrateLaneGroupTextIntoHeader(
            out string? laneName,
            out bool editContinuedInHeader);
        string? GetSelectedLaneChildParentName();
        void SelectShapeByName(string name);
        (int left, int top, int width, int height)? GetSelectionScreenBounds();
        int? GetLaneCurrentAccent(string laneName);
        IReadOnlyList<RectangleF> GetAllSlideShapeBounds();
        IReadOnlyList<SlideShapeBounds> GetAllShapes();
        public IReadOnlyList<ForeignShapeInfo> GetForeignShapes();
        /// <summary>
        /// Autofit pair: one reads which of the given nodes lack shrink-on-overflow autofit, and
        /// the other re-engages it and returns a list of names.
        /// </summary>
        NodeAutofitReadResult GetNodesMissingShrinkOnOverflowAutofit(
            IReadOnlyCollection<string> shapeNames);
        IReadOnlyList<string> ReengageShrinkOnOverflowAutofit(
            IReadOnlyCollection<string> shapeNames);
        bool? GetNodeTextWrap(string shapeName);
        bool SetNodeTextWrap(string shapeName, bool wrap);
        bool FitNoWrapNodeToLine(string shapeName);
        /// <summary>
        /// Raised with a shape name and a float.
        /// </summary>
        event Action<string, float>? NoWrapNodeFitted;
        string? GetNoWrapLineSignature(string shapeName);
        /// <summary>
        /// Try pattern with an out frame, while ReadNoWrapEditLine signals failure by returning
        /// null.
        /// </summary>
        bool TryReadNoWrapEditFrame(string shapeName, out NoWrapEditFrame frame);
        NoWrapEditLine? ReadNoWrapEditLine(string shapeName);
    }
}
