namespace OfficePlatform.Contracts
{
    /// <summary>
    /// Everything the add-in does on one slide.
    /// </summary>
    public interface ISlide : ISlideContext, IShapeFactory, IShapeLookup, IShapeLifecycle, ISlideMetadata, IRenderCycle, ISlideAnimations, ISlideExport
    {
    }
}
