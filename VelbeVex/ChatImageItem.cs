/*
 * Builds the view for an image message from a ChatContext, with the sender name and send time
 * beside a 100-unit picture. The constructor sets up the labels and the picture source, then
 * InitView reads the context and picks one of two layouts by IsFloatRight. Tapping the picture
 * opens an ImagePage modally, passing the message Text.
 */
using System;
using Xamarin.Forms;

namespace VelbeVex
{
    public class ChatImageItem : ContentView
    {
        /// <summary>
        /// The message picture; the tap gesture is attached to this image, not to the avatar.
        /// </summary>
        protected Image imageSend = new Image() { HeightRequest = 100, Rotation = 0, WidthRequest = 100, VerticalOptions = LayoutOptions.Start };
        /// <summary>
        /// Small avatar showing the context's HeaderImage; only the right-aligned layout adds it to
        /// the view.
        /// </summary>
        protected Image image = new Image() { HeightRequest = 40, WidthRequest = 40, VerticalOptions = LayoutOptions.Start };
        protected Label senderNameLabel;
        protected Label timeLabel;
        private ChatContext chatContext;
        /// <summary>
        /// rotation is accepted but never applied; the image is always shown unrotated.
        /// </summary>
        public ChatImageItem(ChatContext _chatContext, ImageSource source, int rotation)
        {
            senderNameLabel = new Label();
            timeLabel = new Label();
            chatContext = _chatContext;
            senderNameLabel.TextColor = Color.Pink;
            senderNameLabel.FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label));
            timeLabel.FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label));
            imageSend.Source = source;
            imageSend.Rotation = 0;
            // Must run last, since InitView reads chatContext and fills the labels and images
            // created above.
            InitView();
        }
        private void InitView()
        {
            image.IsVisible = true;
            image.Source = chatContext.HeaderImage;
            var imageTapGesture = new TapGestureRecognizer();
            imageTapGesture.Tapped += async (s, e) =>
            {
                await Navigation.PushModalAsync(new ImagePage(this.chatContext.Text), true);
            };
            imageSend.GestureRecognizers.Add(imageTapGesture);
            senderNameLabel.Text = chatContext.SenderName;
            // Fixed 24-hour format "yyyy-MM-dd HH:mm:ss", independent of device culture: 2:05 PM
            // on 3 March 2024 shows as "2024-03-03 14:05:00".
            timeLabel.Text = (chatContext.SendTime.ToString("yyyy-MM-dd HH:mm:ss"));
            // Left layout: one horizontal row holding the name-over-time column and then the
            // picture, 20 units apart; the avatar is not shown.
            if (!chatContext.IsFloatRight)
            {
                var stackLayoutImage = new StackLayout() { Margin = new Thickness(0, 10, 0, 0) };
                stackLayoutImage.Orientation = StackOrientation.Horizontal;
                var stackLayoutName = new StackLayout() { Orientation = StackOrientation.Vertical, Margin = new Thickness(0, 0, 20, 0) };
                stackLayoutName.Children.Add(senderNameLabel);
                stackLayoutName.Children.Add(timeLabel);
                stackLayoutImage.Children.Add(stackLayoutName);
                stackLayoutImage.Children.Add(imageSend);
                this.Content = stackLayoutImage;
            }
            else
            {
                // Right layout: everything is pushed to the end edge, the time sits above the
                // name, the picture follows them in a row, and the avatar goes underneath that
                // row.
                senderNameLabel.HorizontalTextAlignment = TextAlignment.End;
                timeLabel.HorizontalTextAlignment = TextAlignment.End;
                var stackLayoutImage = new StackLayout() { Margin = new Thickness(0, 10, 0, 0) };
                stackLayoutImage.Orientation = StackOrientation.Vertical;
                stackLayoutImage.HorizontalOptions = LayoutOptions.End;
                stackLayoutImage.VerticalOptions = LayoutOptions.Start;
                var stackLayoutName = new StackLayout() { Orientation = StackOrientation.Horizontal };
                stackLayoutName.HorizontalOptions = LayoutOptions.End;
                var nameAndTime = new StackLayout() { Orientation = StackOrientation.Vertical };
                nameAndTime.VerticalOptions = LayoutOptions.End;
                // The 20-unit left margin keeps the text column apart from the picture on its
                // right.
                nameAndTime.Margin = new Thickness(20, 0, 0, 0);
                nameAndTime.Children.Add(timeLabel);
                nameAndTime.Children.Add(senderNameLabel);
                stackLayoutName.Children.Add(nameAndTime);
                stackLayoutName.Children.Add(imageSend);
                stackLayoutImage.Children.Add(stackLayoutName);
                stackLayoutImage.Children.Add(image);
                this.Content = stackLayoutImage;
            }

        }
        /// <summary>
        /// Does the same as the tap handler built in InitView: opens ImagePage modally with the
        /// message Text, animated.
        /// </summary>
        private async void OnImageTapped(object s, EventArgs e)
        {
            await Navigation.PushModalAsync(new ImagePage(this.chatContext.Text), true);
        }
    }
}
