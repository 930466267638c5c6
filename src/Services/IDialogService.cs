/*
 * Contract for the app's modal dialogs: confirmations, messages, text input, the about and snippet
 * help screens, and picking fields from a list.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DorvoVo.Services;

public interface IDialogService
{
    Task<bool> ShowConfirmationDialogAsync(string title, string message, string confirmText = "Aceptar", string cancelText = "Cancelar");
    Task ShowMessageDialogAsync(string title, string message);
    Task<string?> ShowInputDialogAsync(string title, string defaultValue = "");
    Task ShowAboutDialogAsync();
    Task<List<JavaFieldInfo>?> ShowFieldSelectionDialogAsync(string title, string instruction, List<JavaFieldInfo> fields);
    Task ShowSnippetsHelpDialogAsync();
}
