/*
 * Code-behind that ties the feedback window to its view model. Activating the window starts log
 * collection. Closing it resets the model and, unless FullyClose was called or the dispatcher is
 * shutting down, hides the window so it can be shown again.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Google.Hpe.Utils;
using Google.Play.Games.WpfUtils.Views;

namespace Google.Play.Games.Feedback
{
    public partial class FeedbackWindow
    {
        private readonly FeedbackViewModel _viewModel;
        private bool _hideInsteadOfClose;

        public FeedbackWindow(FeedbackViewModel viewModel, bool hideInsteadOfClose = true)
        {
            _viewModel = Require.NotNull(viewModel);
            DataContext = _viewModel;
            InitializeComponent();
            _hideInsteadOfClose = hideInsteadOfClose;
            Activated += FeedbackWindow_Activated;
            Closing += FeedbackWindow_Closing;

            // A missing resource leaves the style null; HeadlineStyle returns one of these two
            // styles.
            _viewModel.Header6Style = TryFindResource("Headline6TextStyle") as Style;
            _viewModel.Header3Style = TryFindResource("Headline3TextStyle") as Style;

            // TextBlock.Inlines cannot be bound, so the view model's inlines are copied in here, and
            // the label again whenever the view model rebuilds it.
            LegalDisclaimerText.Inlines.AddRange(_viewModel.LegalDisclaimer);
            IncludeSystemInfoLabelText.Inlines.AddRange(_viewModel.IncludeSystemInfoLabel);
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The label's inlines are replaced in full each time the view model rebuilds the
            // label.
            if (e.PropertyName == nameof(FeedbackViewModel.IncludeSystemInfoLabel))
            {
                IncludeSystemInfoLabelText.Inlines.Clear();
                IncludeSystemInfoLabelText.Inlines.AddRange(_viewModel.IncludeSystemInfoLabel);
            }
        }

        private void FeedbackWindow_Activated(object sender, EventArgs e)
        {
            // Activated fires on every activation, and the view model ignores all calls after the
            // first until Clear runs.
            _viewModel.CompileFeedbackLogs();
        }

        private void FeedbackWindow_Closing(object sender, CancelEventArgs e)
        {
            _viewModel.Clear();
            // The close from Submit also comes through here, so Clear runs after every submission.
            // Once dispatcher shutdown has begun, the close goes ahead.
            if (_hideInsteadOfClose && !Dispatcher.HasShutdownStarted)
            {
                Hide();
                e.Cancel = true;
            }
        }

        private void OnClose(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }

        public void FullyClose()
        {
            // Turns off hiding so that this Close really closes the window.
            _hideInsteadOfClose = false;
            Close();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SystemWindowExtensions.SafeDragMove(this, e.ChangedButton);
        }
    }
}
