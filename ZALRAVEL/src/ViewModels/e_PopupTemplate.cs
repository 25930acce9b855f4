namespace ZALRAVEL.ViewModels
{
    /// <summary>
    /// Popup templates opened by name (OpenTemplatePopup); each name is a PopupDictionary key.
    /// </summary>
    public enum e_PopupTemplate
    {
        EntryGenericPopup,
        DeletePopup
    }
}
