/*
 * Text roles that OCR results can take, and the pictures or slides OCR covers.
 */
namespace SyvaRix.Services
{
    public enum OcrTextRole { Title, Subtitle, Body }
    public enum OcrScope { SelectedPictures, SelectedSlides, AllSlides }
}
