/*
 * Runs a step-by-step wizard in one page by swapping views inside a single content control,
 * choosing each view from a page enum. The constructor sets up tracing and the window, creates an
 * Engine, subscribes to its three events, and starts an ICCID read. The results of that read, of
 * authentication and of the long operations each move the wizard to a new page. The Next and Back
 * buttons step the enum by one, except on the action-choice and credentials pages. Every page
 * change goes through SetContentPage, which also sets which buttons are shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Windows.ApplicationModel.Core;
using Windows.UI.ViewManagement;
using Windows.Foundation;
using System.Diagnostics;
using MeltaRa.Utils;
using MeltaRa.Model;
using MeltaRa.View;
using MeltaRa.ViewModel;
using MeltaRa.Diagnostics;

namespace MeltaRa
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// The declared order is the wizard sequence, because GotoNextPage and GotoPreviousPage
        /// step through the numeric values; reordering members changes navigation.
        /// </summary>
        private enum ContentPages
        {
            Initialization,
            ActivationStart,
            EnterCredentials,
            EnterDeviceInfo,
            Activating,
            ActivationComplete,
            SelectAction,
            ReActivating,
            Removing,
            RemovingComplete,
            OperationError,
            LastItem
        }
        /// <summary>
        /// Serves as the DataContext of the page and of most child views, and its events drive
        /// every automatic page change.
        /// </summary>
        private readonly Engine engine;
        private ContentPages contentPageIndex;
        /// <summary>
        /// Field initializers run before the constructor body, so ConfigureTraces can already use
        /// this path.
        /// </summary>
        private readonly string traceFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrileniaConnectWinInstaller.log");
        public MainPage()
        {
            InitializeComponent();
            // The content is extended into the title bar, and BackgroundElement is registered to
            // act as the draggable title bar.
            CoreApplication.GetCurrentView().TitleBar.ExtendViewIntoTitleBar = true;
            Window.Current.SetTitleBar(BackgroundElement);

            // This one 750 by 500 size is used both as the minimum window size and as the launch
            // size.
            Size size = new Size()
            {
                Height = 500,
                Width = 750
            };
            ApplicationView.GetForCurrentView().SetPreferredMinSize(size);
            ApplicationView.PreferredLaunchViewSize = size;
            ApplicationView.PreferredLaunchWindowingMode = ApplicationViewWindowingMode.PreferredLaunchViewSize;

            // Tracing is configured before the first trace call so that the version line reaches
            // the log file.
            ConfigureTraces();
            Trace.TraceInformation("Application version: {0}", GetAppVersion());
            VersionTextBlock.Text = GetAppVersion();
            this.engine = new Engine();
            DataContext = engine;
            contentControl.DataContext = engine;
            // The initialization view stays visible until OnIccidReadResponse chooses the first
            // real page.
            SetContentPage(ContentPages.Initialization);
            // The handlers are attached before ReadIccid so that an early response is not missed.
            engine.ReadIccidResponseHandler += OnIccidReadResponse;
            engine.EngineResponseHandler += OnEngineResponse;
            engine.EngineAuthResponseHandler += OnEngineAuthResponse;
            engine.ReadIccid();
        }

        /// <summary>
        /// Button state is first reset to a default (Next visible and enabled, Back visible, Close
        /// hidden, main content shown), and then each case overrides it. Each visit creates a new
        /// view instance.
        /// </summary>
        private void SetContentPage(ContentPages page, AppResult.Code resultCode = AppResult.Code.Ok, ApiError serverError = null)
        {
            Trace.TraceInformation("Set Page: {0}", page);
            contentPageIndex = page;
            NextButton.Visibility = Visibility.Visible;
            NextButton.IsEnabled = true;
            BackButton.Visibility = Visibility.Visible;
            CloseButton.Visibility = Visibility.Collapsed;
            InitPage.Visibility = Visibility.Collapsed;
            MainContentPage.Visibility = Visibility.Visible;
            switch (contentPageIndex)
            {
                case ContentPages.Initialization:
                    InitPage.Visibility = Visibility.Visible;
                    MainContentPage.Visibility = Visibility.Collapsed;
                    break;

                case ContentPages.ActivationStart:
                    BackButton.Visibility = Visibility.Collapsed;
                    contentControl.Content = new ActivationStart();
                    break;

                case ContentPages.EnterCredentials:
                    var credentials = new EnterCredentials() { DataContext = engine };
                    credentials.TextBoxChangedEventHandler += OnTextBoxEditedEvent;
                    contentControl.Content = credentials;
                    // This check runs as soon as the view is shown, so returning to a page with
                    // empty fields leaves Next disabled.
                    SetNextButtonStatus(credentials.GetTextBoxes());
                    break;

                case ContentPages.EnterDeviceInfo:
                    // Device info is refreshed before the view that binds to it is created.
                    engine.UpdateDeviceInfo();
                    var info = new EnterDeviceInfo() { DataContext = engine };
                    info.TextBoxChangedEventHandler += OnTextBoxEditedEvent;
                    contentControl.Content = info;
                    SetNextButtonStatus(info.GetTextBoxes());
                    break;

                // With Next and Back hidden, only OnEngineResponse can leave this page.
                case ContentPages.Activating:
                    NextButton.Visibility = Visibility.Collapsed;
                    BackButton.Visibility = Visibility.Collapsed;
                    contentControl.Content = new Activating() { DataContext = engine };
                    break;

                case ContentPages.ActivationComplete:
                    NextButton.Visibility = Visibility.Collapsed;
                    BackButton.Visibility = Visibility.Collapsed;
                    CloseButton.Visibility = Visibility.Visible;
                    contentControl.Content = new ActivationComplete();
                    break;

                case ContentPages.SelectAction:
                    BackButton.Visibility = Visibility.Collapsed;
                    contentControl.Content = new SelectAction();
                    break;

                case ContentPages.ReActivating:
                    NextButton.Visibility = Visibility.Collapsed;
                    BackButton.Visibility = Visibility.Collapsed;
                    contentControl.Content = new Reactivating() { DataContext = engine };
                    break;

                case ContentPages.Removing:
                    NextButton.Visibility = Visibility.Collapsed;
                    BackButton.Visibility = Visibility.Collapsed;
                    contentControl.Content = new Removing() { DataContext = engine };
                    break;

                case ContentPages.RemovingComplete:
                    NextButton.Visibility = Visibility.Collapsed;
                    BackButton.Visibility = Visibility.Collapsed;
                    CloseButton.Visibility = Visibility.Visible;
                    contentControl.Content = new RemovingComplete();
                    break;

                // Close is the only control left on the error page; serverError may be null, for
                // example when the error comes from the ICCID read.
                case ContentPages.OperationError:
                    NextButton.Visibility = Visibility.Collapsed;
                    BackButton.Visibility = Visibility.Collapsed;
                    CloseButton.Visibility = Visibility.Visible;
                    contentControl.Content = new OperationError(resultCode, serverError);
                    break;
                // LastItem reaches this branch, which keeps the previous content but applies the
                // default button state.
                default:
                    break;
            }
        }

        /// <summary>
        /// An Ok result on an already activated device goes to SelectAction, an Ok result otherwise
        /// goes to ActivationStart, and any other result goes to the error page with that code.
        /// </summary>
        private void OnIccidReadResponse(object sender, EngineReadIccidEventArgs e)
        {
            Trace.TraceInformation("Modem response: Result: {0} Iccid: {1} IsAlreadyActivated: {2}", e.Result, e.Iccid, e.IsAlreadyActivated);
            if (e.Result == AppResult.Code.Ok)
            {
                if (e.IsAlreadyActivated)
                {
                    SetContentPage(ContentPages.SelectAction, AppResult.Code.Ok);
                }
                else
                {
                    SetContentPage(ContentPages.ActivationStart);
                }
            }
            else
            {
                SetContentPage(ContentPages.OperationError, e.Result);
            }
        }

        /// <summary>
        /// An Ok result moves Activating or ReActivating to ActivationComplete and Removing to
        /// RemovingComplete; Ok on any other page leaves the page unchanged. Any failure goes to
        /// the error page.
        /// </summary>
        private void OnEngineResponse(object sender, EngineResultEventArgs e)
        {
            // Logs the server error code when one is present, otherwise an empty string.
            Trace.TraceInformation("UI: Engine response: Result: {0} {1} ", e.Result, e.ServerError != null ? e.ServerError.Code : "");
            if (e.Result == AppResult.Code.Ok)
            {
                if (contentPageIndex == ContentPages.Activating || contentPageIndex == ContentPages.ReActivating)
                {
                    SetContentPage(ContentPages.ActivationComplete);
                }
                else if (contentPageIndex == ContentPages.Removing)
                {
                    SetContentPage(ContentPages.RemovingComplete);
                }
            }
            else
            {
                SetContentPage(ContentPages.OperationError, e.Result, e.ServerError);
            }
        }

        /// <summary>
        /// Re-enables the Next button that NextButton_Click disabled while authenticating. Success
        /// steps from EnterCredentials to EnterDeviceInfo; failure stays on the credentials page
        /// and shows a message box.
        /// </summary>
        private void OnEngineAuthResponse(object sender, EngineAuthResponseEventArgs e)
        {
            Trace.TraceInformation("UI: Authentication response: Result: {0}", e.Result);
            NextButton.IsEnabled = true;
            if (e.Result == AppResult.Code.Ok)
            {
                GotoNextPage();
            }
            else
            {
                (var header, var message) = AppResult.GetErrorMessage(e.Result, null);
                MessageBox.ShowErrorMessage(header, message);
            }
        }

        private void ConfigureTraces()
        {
            // Clearing removes every listener, including the default one, so only the listeners
            // added below receive traces.
            Trace.Listeners.Clear();
            try
            {
                // The file is created if missing and then opened in Append mode, so logs from
                // earlier runs are kept.
                if (!File.Exists(traceFilePath))
                {
                    //File doesn't exist, create it
                    File.Create(traceFilePath).Close();
                }

                //Setup file tracing
                DateTimeTextWriterTraceListener logFileTraceListener = new DateTimeTextWriterTraceListener(File.Open(traceFilePath, FileMode.Append), "logFileTraceListener")
                {
                    Name = "UCLogger"
                };
                // If opening the file throws, this line is skipped and only the console listener
                // is added.
                Trace.Listeners.Add(logFileTraceListener);
            }
            catch (Exception exception)
            {
                Trace.TraceInformation("Error in opening trace file: {0}", exception.Message);
            }

            //Setup console output tracing
            DateTimeConsoleTraceListener consoleTraceListener = new DateTimeConsoleTraceListener(Console.Out, "consoleTraceListener");
            Trace.Listeners.Add(consoleTraceListener);
            // Each trace is flushed as soon as it is written, so the log is up to date even if the
            // app exits abruptly.
            Trace.AutoFlush = true;
        }

        /// <summary>
        /// On SelectAction the chosen option picks the next page. On EnterCredentials the step
        /// waits for OnEngineAuthResponse. Every other page simply advances by one.
        /// </summary>
        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (contentPageIndex == ContentPages.SelectAction)
            {
                // IsChecked is a nullable bool, so a null value counts as unchecked and leads to
                // ReActivating.
                SetContentPage((contentControl.Content as SelectAction).RemoveBtn.IsChecked == true ? ContentPages.Removing : ContentPages.ReActivating);
            }
            else if (contentPageIndex == ContentPages.EnterCredentials)
            {
                // Disabling Next stops repeated authentication requests until the response handler
                // enables it again.
                NextButton.IsEnabled = false;
                engine.Authenticate();
            }
            else
            {
                GotoNextPage();
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            GotoPreviousPage();
        }

        /// <summary>
        /// Increments the index and shows the new page, but only while below OperationError. For
        /// example, EnterDeviceInfo (3) becomes Activating (4).
        /// </summary>
        private void GotoNextPage()
        {
            if (contentPageIndex < ContentPages.OperationError)
            {
                contentPageIndex++;
                Trace.TraceInformation("Next: {0}", contentPageIndex);
                SetContentPage(contentPageIndex);
            }
        }

        /// <summary>
        /// ActivationStart is the lower bound, so Back never returns to Initialization; for
        /// example, EnterCredentials (2) goes back to ActivationStart (1).
        /// </summary>
        private void GotoPreviousPage()
        {
            if (contentPageIndex > ContentPages.ActivationStart)
            {
                contentPageIndex--;
                Trace.TraceInformation("Back: {0}", contentPageIndex);
                SetContentPage(contentPageIndex);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Exit();
        }

        private void OnTextBoxEditedEvent(object sender, TextBoxChangedEventArgs e)
        {
            SetNextButtonStatus(e.TextBoxes);
        }

        /// <summary>
        /// Next is enabled only when no box is null or empty, and it stops at the first empty box.
        /// An empty list leaves Next enabled.
        /// </summary>
        private void SetNextButtonStatus(List<TextBox> boxes)
        {
            bool inputDataComplete = true;
            foreach (var box in boxes)
            {
                if (string.IsNullOrEmpty(box.Text))
                {
                    inputDataComplete = false;
                    break;
                }
            }
            NextButton.IsEnabled = inputDataComplete;
        }

        private string GetAppVersion()
        {
            PackageVersion version = Package.Current.Id.Version;
            // Builds a four-part string from the package version, for example 1.2.3.0.
            return String.Format("{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision);
        }
    }
}
