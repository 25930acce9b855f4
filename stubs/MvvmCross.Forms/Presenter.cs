// Stand-in for the MvvmCross.Forms page presenter: XxxViewModel → XxxPage, placed in a flyout (master/detail) host.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using MvvmCross.Base;
using MvvmCross.Forms.Presenters.Attributes;
using MvvmCross.Forms.Views;
using MvvmCross.ViewModels;
using MvvmCross.Views;
using Xamarin.Forms;

namespace MvvmCross.Forms.Presenters
{
    /// <summary>
    /// Finds the page of a view model by name in the view model's assembly, creates it with the view model as its
    /// BindingContext and shows it as [MvxMasterDetailPagePresentation] says: the master page becomes the Flyout of the
    /// application's FlyoutPage, detail pages go on the NavigationPage that is its Detail (NoHistory clears the pages
    /// below). A view model with no page only gets its lifecycle calls. With no platform renderers here, the presenter
    /// sends the pages' appearing and disappearing itself.
    /// </summary>
    public class MvxFormsPagePresenter : IMvxViewPresenter
    {
        private readonly List<IMvxViewModel> _viewModelsWithoutPage = new List<IMvxViewModel>();

        public Task<bool> Show(IMvxViewModel viewModel) => MvxMainThread.ExecuteAsync(() => ShowOnMainThread(viewModel));

        public Task<bool> Close(IMvxViewModel viewModel) => MvxMainThread.ExecuteAsync(() => CloseOnMainThread(viewModel));

        /// <summary>XxxViewModel → XxxPage: first in the namespace with ViewModels replaced by Pages, else any type of that name.</summary>
        public static Type FindPageType(Type viewModelType)
        {
            var name = viewModelType.Name;
            if (name.EndsWith("ViewModel", StringComparison.Ordinal))
                name = name.Substring(0, name.Length - "ViewModel".Length);
            name += "Page";
            Type[] types;
            try
            {
                types = viewModelType.Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }
            var pages = types
                .Where(t => t.Name == name && typeof(Page).IsAssignableFrom(t) && !t.IsAbstract).ToList();
            var preferred = (viewModelType.Namespace ?? "").Replace("ViewModels", "Pages") + "." + name;
            return pages.FirstOrDefault(t => t.FullName == preferred) ?? pages.FirstOrDefault();
        }

        private async Task<bool> ShowOnMainThread(IMvxViewModel viewModel)
        {
            var pageType = FindPageType(viewModel.GetType());
            if (pageType == null)
            {
                lock (_viewModelsWithoutPage)
                    _viewModelsWithoutPage.Add(viewModel);
                viewModel.ViewCreated();
                viewModel.ViewAppearing();
                viewModel.ViewAppeared();
                return true;
            }

            Page page;
            try
            {
                page = (Page)Activator.CreateInstance(pageType);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                throw new InvalidOperationException("Presenter: " + pageType.Name + " could not be built: " + ex.InnerException.Message, ex.InnerException);
            }
            if (page is MvxContentPage mvxPage)
                mvxPage.ViewModel = viewModel;
            else
                page.BindingContext = viewModel;

            var attribute = pageType.GetCustomAttributes<MvxMasterDetailPagePresentationAttribute>(true).FirstOrDefault();
            if (attribute?.Position == MasterDetailPosition.Master)
            {
                // A FlyoutPage takes no flyout without a title.
                if (string.IsNullOrEmpty(page.Title))
                    page.Title = pageType.Name;
                var host = GetHost(page);
                var previous = host.Flyout;
                if (previous != page)
                {
                    host.Flyout = page;
                    previous.SendDisappearing();
                    Destroy(previous);
                }
                page.SendAppearing();
                return true;
            }

            var navigation = (NavigationPage)GetHost(null).Detail;
            var below = navigation.CurrentPage;
            await navigation.PushAsync(page, false);
            below?.SendDisappearing();
            page.SendAppearing();
            if (attribute?.NoHistory == true)
                foreach (var old in navigation.Navigation.NavigationStack.Where(p => p != page).ToList())
                {
                    navigation.Navigation.RemovePage(old);
                    Destroy(old);
                }
            return true;
        }

        private async Task<bool> CloseOnMainThread(IMvxViewModel viewModel)
        {
            bool withoutPage;
            lock (_viewModelsWithoutPage)
                withoutPage = _viewModelsWithoutPage.Remove(viewModel);
            if (withoutPage)
            {
                viewModel.ViewDisappearing();
                viewModel.ViewDisappeared();
                viewModel.ViewDestroy();
                return true;
            }

            var navigation = (Application.Current?.MainPage as FlyoutPage)?.Detail as NavigationPage;
            var page = navigation?.Navigation.NavigationStack.FirstOrDefault(p => p.BindingContext == viewModel);
            if (page == null || navigation.Navigation.NavigationStack.Count < 2)
            {
                Trace.TraceWarning("Presenter: no page to close for " + viewModel.GetType().Name);
                return false;
            }
            if (page == navigation.CurrentPage)
                await navigation.PopAsync(false);
            else
            {
                navigation.Navigation.RemovePage(page);
                Destroy(page);
            }
            return true;
        }

        /// <summary>A popped page (by Close or by the back key) disappears and the page under it appears again.</summary>
        private static void OnPopped(object sender, NavigationEventArgs e)
        {
            e.Page.SendDisappearing();
            ((NavigationPage)sender).CurrentPage?.SendAppearing();
            Destroy(e.Page);
        }

        private static void Destroy(Page page) => (page.BindingContext as IMvxViewModel)?.ViewDestroy();

        /// <summary>
        /// The application's FlyoutPage, whose Detail is a NavigationPage. When there is none it is made the MainPage,
        /// with the given flyout (else a blank one until the master page comes) and an empty navigation stack.
        /// </summary>
        private static FlyoutPage GetHost(Page flyout)
        {
            var application = Application.Current ?? throw new InvalidOperationException("Presenter: no Xamarin.Forms application is loaded");
            if (application.MainPage is FlyoutPage host && host.Detail is NavigationPage)
                return host;
            var navigation = new NavigationPage();
            navigation.Popped += OnPopped;
            host = new FlyoutPage { Flyout = flyout ?? new ContentPage { Title = "Menu" }, Detail = navigation };
            application.MainPage = host;
            return host;
        }
    }
}
