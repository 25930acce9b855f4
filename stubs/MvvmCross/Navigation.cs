// Stand-in for MvvmCross (navigation): builds the view model, runs its lifecycle and hands it to the view presenter.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace MvvmCross.Views
{
    /// <summary>Shows and closes the view of a view model (the Forms presenter implements it).</summary>
    public interface IMvxViewPresenter
    {
        Task<bool> Show(IMvxViewModel viewModel);
        Task<bool> Close(IMvxViewModel viewModel);
    }
}

namespace MvvmCross.Navigation
{
    public interface IMvxNavigationService
    {
        Task<bool> Navigate<TViewModel>() where TViewModel : IMvxViewModel;
        Task<bool> Navigate<TViewModel, TParameter>(TParameter param) where TViewModel : IMvxViewModel<TParameter>;
        Task<TResult> Navigate<TViewModel, TParameter, TResult>(TParameter param) where TViewModel : IMvxViewModel<TParameter, TResult>;
        Task<bool> Close(IMvxViewModel viewModel);
        Task<bool> Close<TResult>(IMvxViewModelResult<TResult> viewModel, TResult result);
    }

    public class MvxNavigationService : IMvxNavigationService
    {
        private readonly IMvxViewPresenter _presenter;
        /// <summary>The completion sources of the view models navigated to for a result, so a plain close can cancel them.</summary>
        private readonly ConditionalWeakTable<IMvxViewModel, TaskCompletionSource<object>> _results = new ConditionalWeakTable<IMvxViewModel, TaskCompletionSource<object>>();

        public MvxNavigationService(IMvxViewPresenter presenter)
        {
            _presenter = presenter;
        }

        public Task<bool> Navigate<TViewModel>() where TViewModel : IMvxViewModel
            => Show(Create<TViewModel>());

        public Task<bool> Navigate<TViewModel, TParameter>(TParameter param) where TViewModel : IMvxViewModel<TParameter>
        {
            var viewModel = Create<TViewModel>();
            viewModel.Prepare(param);
            return Show(viewModel);
        }

        /// <summary>Completes with the result given to Close(viewModel, result), or default when the view model is closed without one.</summary>
        public async Task<TResult> Navigate<TViewModel, TParameter, TResult>(TParameter param) where TViewModel : IMvxViewModel<TParameter, TResult>
        {
            var viewModel = Create<TViewModel>();
            var completion = new TaskCompletionSource<object>();
            viewModel.CloseCompletionSource = completion;
            _results.AddOrUpdate(viewModel, completion);
            viewModel.Prepare(param);
            await Show(viewModel);
            try
            {
                return (TResult)await completion.Task;
            }
            catch (OperationCanceledException)
            {
                return default;
            }
        }

        public async Task<bool> Close(IMvxViewModel viewModel)
        {
            var closed = await _presenter.Close(viewModel);
            if (_results.TryGetValue(viewModel, out var completion))
                completion.TrySetCanceled();
            return closed;
        }

        /// <summary>The view closes first, then the navigation that waits for the result goes on.</summary>
        public async Task<bool> Close<TResult>(IMvxViewModelResult<TResult> viewModel, TResult result)
        {
            var closed = await _presenter.Close(viewModel);
            if (_results.TryGetValue(viewModel, out var completion))
                completion.TrySetResult(result);
            viewModel.CloseCompletionSource?.TrySetResult(result);
            return closed;
        }

        private static TViewModel Create<TViewModel>() where TViewModel : IMvxViewModel
            => (TViewModel)Mvx.IoCProvider.Resolve(typeof(TViewModel));

        /// <summary>Initialize starts before the view is shown and is awaited after it.</summary>
        private async Task<bool> Show(IMvxViewModel viewModel)
        {
            var initialize = viewModel.Initialize();
            var shown = await _presenter.Show(viewModel);
            await initialize;
            return shown;
        }
    }
}
