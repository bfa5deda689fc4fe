/*
 * Holds one photo in the product editor, either newly picked bytes or a photo already on the
 * server, and builds a preview from whichever it has.
 */
using System.Text.Json.Serialization;
using Microsoft.Maui.Controls;

namespace BrireLor.Models
{
    public sealed class EditableProductPhoto
    {
        public string? ExistingUrl { get; init; }
        public byte[]? PhotoBytes { get; init; }
        public string FileName { get; init; } = "photo.jpg";
        public string ContentType { get; init; } = "image/jpeg";

        [JsonIgnore]
        public ImageSource? Preview
        {
            get
            {
                // Local bytes win over ExistingUrl when both are set; an empty array counts as no
                // bytes.
                if (PhotoBytes is { Length: > 0 })
                {
                    byte[] imageBytes = PhotoBytes;
                    // The factory opens a fresh MemoryStream on each call, so the image can be
                    // reloaded.
                    return ImageSource.FromStream(() => new MemoryStream(imageBytes));
                }

                // A missing or relative URL fails TryCreate and yields null; an absolute one loads
                // through a cached source kept seven days.
                if (Uri.TryCreate(ExistingUrl, UriKind.Absolute, out Uri? imageUri))
                {
                    return new UriImageSource
                    {
                        Uri = imageUri,
                        CachingEnabled = true,
                        CacheValidity = TimeSpan.FromDays(7)
                    };
                }

                return null;
            }
        }
    }
}
