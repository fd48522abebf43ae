/*
 * Hosts the main window's click and key handlers, each of which hands the work to the shared
 * AppViewModel and then adjusts focus, scrolling or visibility locally. The constructor makes the
 * model the DataContext and subscribes to its message collection and property changes, so
 * UpdateTransientUi re-evaluates the empty-chat panel, toast and Send/Stop buttons whenever those
 * change. ShowSection switches between the Chat, Home and Feedback surfaces by string name.
 * Destructive actions first ask for a Yes/No confirmation.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Index.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared view model; several handlers read it again after an awaited call to decide what the
    /// window does next.
    /// </summary>
    private readonly AppViewModel model;

    internal MainWindow(AppViewModel model)
    {
        InitializeComponent();
        this.model = model;
        DataContext = model;
        model.ChatMessages.CollectionChanged += ChatMessagesChanged;
        model.PropertyChanged += ModelPropertyChanged;
        ShowSection("Chat");
        // The subscriptions only report later changes, so the starting visibility of the empty
        // panel, toast and Send/Stop buttons is set here once.
        UpdateTransientUi();
    }

    private void NavigationClicked(object sender, RoutedEventArgs eventArgs)
    {
        // Navigation buttons carry their section name in Tag; a button without a string Tag is
        // ignored.
        if (sender is Button { Tag: string section }) ShowSection(section);
    }

    /// <summary>
    /// Any name other than Chat, Home or Feedback collapses every surface and clears every
    /// navigation highlight.
    /// </summary>
    private void ShowSection(string section)
    {
        ChatSurface.Visibility = section == "Chat" ? Visibility.Visible : Visibility.Collapsed;
        HomeSurface.Visibility = section == "Home" ? Visibility.Visible : Visibility.Collapsed;
        FeedbackSurface.Visibility = section == "Feedback" ? Visibility.Visible : Visibility.Collapsed;
        // The highlight is a faint fill: alpha 23 out of 255, about 9% opacity, over RGB
        // 98,85,234.
        var selected = new SolidColorBrush(Color.FromArgb(23, 98, 85, 234));
        ChatNav.Background = section == "Chat" ? selected : Brushes.Transparent;
        HomeNav.Background = section == "Home" ? selected : Brushes.Transparent;
        FeedbackNav.Background = section == "Feedback" ? selected : Brushes.Transparent;
    }

    private async void GoogleSignInClicked(object sender, RoutedEventArgs eventArgs) => await model.SignInWithGoogleAsync();

    private async void AppleSignInClicked(object sender, RoutedEventArgs eventArgs) => await model.SignInWithAppleAsync();

    private async void EmailSignInClicked(object sender, RoutedEventArgs eventArgs)
    {
        await model.AuthenticateWithEmailAsync(AuthEmailBox.Text, AuthPasswordBox.Password, false);
        // The password is cleared only after a successful sign-in, so a failed attempt leaves it
        // in the box for another try.
        if (model.IsAuthenticated) AuthPasswordBox.Clear();
    }

    private async void EmailSignUpClicked(object sender, RoutedEventArgs eventArgs)
    {
        await model.AuthenticateWithEmailAsync(AuthEmailBox.Text, AuthPasswordBox.Password, true);
        // Sign-up also clears the password when the model leaves a non-empty AuthNotice, even if
        // the user is not yet authenticated.
        if (model.IsAuthenticated || !string.IsNullOrEmpty(model.AuthNotice)) AuthPasswordBox.Clear();
    }

    private void NewChatClicked(object sender, RoutedEventArgs eventArgs)
    {
        model.StartNewConversation();
        // Focus moves to the question box so typing can start in the new conversation straight
        // away.
        QuestionBox.Focus();
    }

    private async void DeleteChatClicked(object sender, RoutedEventArgs eventArgs)
    {
        // With nothing selected, no dialog is shown.
        if (model.SelectedConversation == null) return;
        // The default button is No, so accepting the dialog with the keyboard does not delete
        // anything.
        var confirmation = MessageBox.Show(this, "Delete this conversation? This cannot be undone.", "Delete chat", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (confirmation == MessageBoxResult.Yes) await model.DeleteSelectedConversationAsync();
    }

    private async void SendChatClicked(object sender, RoutedEventArgs eventArgs) => await SendMessageAsync();

    private async void QuestionKeyDown(object sender, KeyEventArgs eventArgs)
    {
        // Only Ctrl+Enter sends; every other key, including plain Enter, passes through untouched.
        // Setting Handled keeps the text box from also processing the key.
        if (eventArgs.Key != Key.Enter || !Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
        eventArgs.Handled = true;
        await SendMessageAsync();
    }

    private async Task SendMessageAsync()
    {
        await model.SendMessageAsync();
        // Scrolling happens after the model call returns, so the newest messages are in view.
        ChatScroll.ScrollToEnd();
    }

    private async void StopChatClicked(object sender, RoutedEventArgs eventArgs) => await model.StopChatAsync();
    private async void RefreshClicked(object sender, RoutedEventArgs eventArgs) => await model.RefreshAsync();
    private async void SaveItemClicked(object sender, RoutedEventArgs eventArgs) => await model.SaveSelectedItemAsync();

    private async void DeleteItemClicked(object sender, RoutedEventArgs eventArgs)
    {
        if (model.SelectedItem == null) return;
        var confirmation = MessageBox.Show(this, "Delete this memory from Index? This cannot be undone.", "Delete memory", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (confirmation == MessageBoxResult.Yes) await model.DeleteSelectedItemAsync();
    }

    private async void SendFeedbackClicked(object sender, RoutedEventArgs eventArgs) => await model.SubmitFeedbackAsync();
    private void TextFeedbackClicked(object sender, RoutedEventArgs eventArgs) => model.OpenFeedbackText();
    /// <summary>
    /// Both this and the Upgrade button open the same product page.
    /// </summary>
    private void CheckUpdatesClicked(object sender, RoutedEventArgs eventArgs) => model.OpenProductPage();
    private void PrivacyClicked(object sender, RoutedEventArgs eventArgs) => model.OpenPrivacy();
    private void TermsClicked(object sender, RoutedEventArgs eventArgs) => model.OpenTerms();
    private void SignOutClicked(object sender, RoutedEventArgs eventArgs) => model.SignOut();
    private void UpgradeClicked(object sender, RoutedEventArgs eventArgs) => model.OpenProductPage();
    private async void CheckAccessClicked(object sender, RoutedEventArgs eventArgs) => await model.CheckAccountAccessAsync();

    private async void DeleteAccountClicked(object sender, RoutedEventArgs eventArgs)
    {
        var confirmation = MessageBox.Show(this, "Permanently delete your captures, files, chats, feedback, and Index account?", "Delete Index account", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (confirmation != MessageBoxResult.Yes) return;
        await model.DeleteAccountAsync();
    }

    private void SuggestionClicked(object sender, RoutedEventArgs eventArgs)
    {
        // The suggestion text comes from the button's Tag and replaces the current question
        // without sending it.
        if (sender is Button { Tag: string question })
        {
            model.Question = question;
            QuestionBox.Focus();
        }
    }

    private void CitationClicked(object sender, RoutedEventArgs eventArgs)
    {
        // Tag binds to ItemId. A citation without one does nothing. Citations also switch to the
        // Memories view, while relationships stay in it.
        if (sender is Button { Tag: Guid id })
        {
            model.SelectItem(id);
            ShowSection("Home");
        }
    }

    private void RelationshipClicked(object sender, RoutedEventArgs eventArgs)
    {
        if (sender is Button { Tag: Guid id }) model.SelectItem(id);
    }

    private void OpenOriginalClicked(object sender, RoutedEventArgs eventArgs) => model.OpenSelectedOriginal();

    private void ChatMessagesChanged(object sender, NotifyCollectionChangedEventArgs eventArgs)
    {
        UpdateTransientUi();
    }

    private void ModelPropertyChanged(object sender, PropertyChangedEventArgs eventArgs)
    {
        // Only the toast and generating state affect the transient elements; every other property
        // change is ignored here.
        if (eventArgs.PropertyName is nameof(AppViewModel.ToastMessage) or nameof(AppViewModel.IsChatGenerating)) UpdateTransientUi();
    }

    private void UpdateTransientUi()
    {
        ChatEmptyPanel.Visibility = model.ChatMessages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        InAppToast.Visibility = string.IsNullOrWhiteSpace(model.ToastMessage) ? Visibility.Collapsed : Visibility.Visible;
        // Send and Stop are complementary: exactly one of them is visible at any time.
        SendChatButton.Visibility = model.IsChatGenerating ? Visibility.Collapsed : Visibility.Visible;
        StopChatButton.Visibility = model.IsChatGenerating ? Visibility.Visible : Visibility.Collapsed;
    }
}
