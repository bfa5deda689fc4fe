/*
 * One gallery slot, pointing at an uploaded URL or an upload index.
 */
namespace BrireLor.Models
{
    public sealed class ProductGalleryItemModel
    {
        public string? ExistingUrl { get; set; }
        public int? UploadIndex { get; set; }
    }
}
