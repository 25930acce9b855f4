/*
 * Adds MvvmCross navigation-parameter and navigation-result contracts on top of the non-generic
 * BaseContentViewModel. Both constructors pass their dependencies unchanged to the base.
 * Subclasses must supply Prepare, and the result variant must also supply the completion source
 * that carries its result back to the caller.
 */
using ZALRAVEL.Interfaces;
using ZALRAVEL.Services;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using System.Threading.Tasks;

namespace ZALRAVEL.ViewModels
{
  /// <summary>
  /// The class constraint means the navigation parameter must be a reference type.
  /// </summary>
  public abstract class BaseContentViewModel<TParameter> : BaseContentViewModel, IMvxViewModel<TParameter> where TParameter : class
  {
    #region Constructor
    public BaseContentViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger, IPrefService prefs, IUIDialog uiDialog, string logPrefix) : 
      base(logProvider, navigation, messenger, prefs, uiDialog, logPrefix)
    {
    }

    /// <summary>
    /// MvvmCross calls this with the navigation parameter after construction and before
    /// initialization.
    /// </summary>
    public abstract void Prepare(TParameter parameter);
    #endregion
  }

  public abstract class BaseContentViewModel<TParameter, TResult> : BaseContentViewModel, IMvxViewModel<TParameter, TResult>, IMvxViewModelResult<TResult> where TParameter : class where TResult : class
  {
    #region Constructor
    public BaseContentViewModel(IMvxLogProvider logProvider, IMvxNavigationService navigation, IMvxMessenger messenger, IPrefService prefs, IUIDialog uiDialog, string logPrefix) :
      base(logProvider, navigation, messenger, prefs, uiDialog, logPrefix)
    {
    }

    public abstract void Prepare(TParameter parameter);

    /// <summary>
    /// The navigation service assigns this and awaits it, and the result reaches the caller when
    /// the view model closes.
    /// </summary>
    public abstract TaskCompletionSource<object> CloseCompletionSource { get; set; }
    #endregion
  }
}
