/*
 * Represents a friend entry with ID, name, signature and avatar, plus a bindable HasNewMessage
 * flag that defaults to false; each new instance picks its avatar at random from two embedded
 * images.
 */
using System;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VelbeVex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public class Friend : BindableObject
    {
        /// <summary>
        /// With OneWayToSource as the default mode, a binding on this property copies HasNewMessage
        /// out to the bound source rather than reading from it.
        /// </summary>
        public static readonly BindableProperty HasNewMessageProperty = BindableProperty.Create(nameof(HasNewMessage), typeof(bool), typeof(Friend), false, BindingMode.OneWayToSource);
        private ImageSource headerImage;

        public string ID { get; set; }
        public string Name { get; set; }
        public string Signature { get; set; }

        public ImageSource HeaderImage
        {
            get { return headerImage; }
            set { headerImage = value; }
        }


        public Friend()
        {
            var random = new Random();
            // Next(2) yields 0 or 1, so 6.png is chosen on 0 and 7.png on 1, about half the time
            // each.
            if (random.Next(2) < 1)
            {
                this.headerImage = ImageSource.FromResource("VelbeVex.images.6.png");
            }
            else
            {
                this.headerImage = ImageSource.FromResource("VelbeVex.images.7.png");
            }

        }

        public bool HasNewMessage
        {
            get => (bool)GetValue(HasNewMessageProperty);
            set => SetValue(HasNewMessageProperty, value);
        }
    }
}
