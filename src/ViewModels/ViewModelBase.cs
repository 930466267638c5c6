/*
 * Common base for view models, giving them property-change notification through ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorvoVo.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
