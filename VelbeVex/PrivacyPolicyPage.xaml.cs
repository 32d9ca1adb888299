/*
 * Shows a privacy policy in Chinese or English and lets the user accept or decline it. The App.CN
 * flag picks the language. The constructor fills the title, labels, buttons and policy body once,
 * so the language is fixed when the page is built and does not change if App.CN changes later.
 * Accepting stores a true flag in Xamarin.Essentials Preferences and makes a NavigationPage around
 * AdapterPage the app's root page. Declining asks a platform service behind IAppCloser to close
 * the app.
 */
using VelbeVex.Interfaces;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VelbeVex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PrivacyPolicyPage : ContentPage
    {
        /// <summary>
        /// Sets every visible string from App.CN. For example, when App.CN is false the title
        /// becomes "Privacy Policy" and the body comes from GetEnglishPrivacyPolicy.
        /// </summary>
        public PrivacyPolicyPage()
        {
            // Must run first because it loads the XAML and assigns WelcomeLabel, NoticeLabel, both
            // buttons and PrivacyPolicyText. Setting their Text before this call would throw a
            // NullReferenceException.
            InitializeComponent();
            
            // 根据语言设置显示对应内容
            if (App.CN)
            {
                Title = "隐私政策";
                WelcomeLabel.Text = "欢迎使用远驱电控";
                NoticeLabel.Text = "请您仔细阅读以下隐私政策：";
                AcceptButton.Text = "同意并继续";
                RejectButton.Text = "拒绝并退出";
            }
            else
            {
                Title = "Privacy Policy";
                WelcomeLabel.Text = "Thank you for using Veltavo";
                NoticeLabel.Text = "Please read the following privacy policy carefully:";
                AcceptButton.Text = "Agree & Continue";
                RejectButton.Text = "Decline & Exit";
            }
            
            // 设置隐私政策内容
            PrivacyPolicyText.Text = GetPrivacyPolicyText();
        }
        
        /// <summary>
        /// Repeats the constructor's App.CN test so the body text always matches the language of
        /// the labels and buttons.
        /// </summary>
        private string GetPrivacyPolicyText()
        {
            if (App.CN)
            {
                return GetChinesePrivacyPolicy();
            }
            else
            {
                return GetEnglishPrivacyPolicy();
            }
        }
        
        private string GetChinesePrivacyPolicy()
        {
            // This is a verbatim string literal, so its line breaks are shown exactly as typed and
            // each doubled quote appears as one quote mark. Body edits made here need the matching
            // edit in the English text so the two languages stay in step.
            return @"【远驱电控】隐私政策

更新日期：2026年8月10日
生效日期：2026年8月10 日

本隐私政策由江苏远驱科技有限公司（以下简称""本公司""或""我们""）提供。我们深知用户个人信息的重要性，并承诺遵守相关法律法规，尽全力保护用户的隐私与数据安全。本隐私政策旨在说明我们在您使用本App时如何收集、使用、存储和保护您的个人信息。

一、适用范围
本隐私政策适用于通过本App与控制器蓝牙连接以调节控制器参数的所有用户。本App主要用于：
• 通过蓝牙连接智能硬件控制器设备；
• 调节设备参数；
• 存储本地配置文件；
• 提供设备使用指导或固件更新通知。

二、我们收集的信息
为了提供服务并确保良好的用户体验，我们可能会在您授权的前提下收集以下信息：

1. 设备信息
设备型号、系统版本、蓝牙地址等用于识别及连接蓝牙设备的基础信息。
收集目的：确保App与目标蓝牙设备正确配对并实现参数调节功能。

2. 蓝牙权限
本App需要访问您的蓝牙功能，以便发现、连接和通信蓝牙控制器设备。
在部分操作系统中，还需访问位置权限以支持蓝牙扫描功能。该权限仅用于扫描附近的蓝牙设备，不会采集您的地理位置数据。

3. 本地数据
App可能会在本地设备上保存用户自定义的参数配置等文件，以便下次快速加载配置方便您的使用。这些数据仅存储于您的本地设备中，不会上传至服务器。

三、我们不收集的信息
在未获得您的明确授权下，我们不会使用收集如下类型的信息：
• 姓名、身份证号等个人身份信息；
• 通讯录、麦克风等敏感权限；
• 第三方账户信息（如微信、QQ、Apple ID等）。

四、数据使用与共享
我们不会将您的任何数据出售给第三方或用于广告推送。
所有数据处理均遵循最小必要原则，仅限于实现本App核心功能所需。

五、数据存储与安全
您的数据主要存储在本地设备上，无需联网即可完成核心功能。
如涉及云端功能（如远程控制、固件获取等），我们将采取加密传输、权限验证等方式保障您的数据安全。
我们将尽力保护您的信息安全，但无法保证绝对安全。如发生数据泄露事件，我们将依法及时通知受影响的用户。

六、未成年人保护
本App面向成年人用户设计，若您是未满14周岁的未成年人，在使用本App前应由监护人阅读并同意本隐私政策。
我们不会主动收集未成年人的个人信息，如发现误收，请联系我们删除相关信息。

七、隐私政策的变更
我们可能会根据法律法规的变化、技术更新或业务发展需要适时修改本隐私政策。更新后的内容将在App内或官方网站上发布，生效日期将另行注明。如您继续使用本App，则视为您接受更新后的条款。

八、联系我们
如您对本隐私政策有任何疑问、意见或建议，或希望查询、更正、删除您的个人信息，请通过以下方式联系我们：
邮箱：info@veltavo.example

感谢您的信任与支持！祝您使用愉快！";
        }
        
        private string GetEnglishPrivacyPolicy()
        {
            // Follows the same verbatim-literal rules as the Chinese text, so lines must start at
            // the left margin or the indentation will show on the page.
            return @"【Veltavo】Privacy Policy

Last Updated: April 23, 2026
Effective Date: April 23, 2026

This Privacy Policy is provided by Jiangsu BelvaBex Technology Co., Ltd. (hereinafter referred to as ""the Company"" or ""we""). We fully understand the importance of users' personal information and are committed to complying with relevant laws and regulations, doing our utmost to protect users' privacy and data security. This Privacy Policy explains how we collect, use, store, and protect your personal information when you use this App.

I. Scope of Application
This Privacy Policy applies to all users who use this App to connect to controllers via Bluetooth and adjust controller parameters. The main purposes of this App are:
• Connecting to intelligent hardware controller devices via Bluetooth;
• Adjusting device parameters;
• Storing local configuration files;
• Providing device usage guidance or firmware update notifications.

II. Information We Collect
To provide services and ensure a good user experience, we may collect the following information with your authorization:

1. Device Information
Device model, system version, Bluetooth address, etc., which are basic information used to identify and connect to Bluetooth devices.
Purpose of collection: To ensure that the App correctly pairs with the target Bluetooth device and enables parameter adjustment.

2. Bluetooth Permission
This App requires access to your Bluetooth functionality in order to discover, connect to, and communicate with Bluetooth controller devices.
On some operating systems, location permission is also required to support Bluetooth scanning. This permission is only used to scan for nearby Bluetooth devices and does not collect your geographic location data.

3. Local Data
The App may store user-defined parameter configuration files locally on your device, so that configurations can be quickly loaded for your convenience in the future. Such data is stored only on your local device and is not uploaded to any server.

III. Information We Do NOT Collect
Without your explicit consent, we will not use or collect the following types of information:
• Personal identification information such as name, ID number, etc.;
• Sensitive permissions such as contacts, microphone, etc.;
• Third-party account information (e.g., WeChat, QQ, Apple ID).

IV. Data Use and Sharing
We will not sell any of your data to third parties or use it for advertising pushes.
All data processing follows the principle of minimal necessity and is limited to what is required for the core functions of this App.

V. Data Storage and Security
Your data is mainly stored on your local device, and core functions can be performed without an internet connection.
If cloud-based functions are involved (such as remote control, firmware acquisition, etc.), we will use encrypted transmission and permission verification to ensure the security of your data.
We will do our best to protect your information security, but cannot guarantee absolute security. In the event of a data breach, we will notify affected users in a timely manner in accordance with applicable laws.

VI. Protection of Minors
This App is designed for adult users. If you are a minor under the age of 14, you should have a parent or guardian read and agree to this Privacy Policy before using this App.
We do not actively collect personal information from minors. If we discover such information has been collected in error, please contact us to delete it.

VII. Changes to the Privacy Policy
We may modify this Privacy Policy from time to time in response to changes in laws and regulations, technology updates, or business development needs. The updated content will be posted within the App or on our official website, and the effective date will be specified separately. Your continued use of this App will be deemed as your acceptance of the updated terms.

VIII. Contact Us
If you have any questions, comments, or suggestions regarding this Privacy Policy, or if you wish to inquire about, correct, or delete your personal information, please contact us at:
Email: info@veltavo.example

Thank you for your trust and support! We hope you enjoy using the App.";
        }
        
        /// <summary>
        /// Runs when the accept button is pressed. It writes the acceptance flag and then replaces
        /// the whole root page. Because the privacy page is dropped rather than pushed onto a
        /// stack, the back button cannot return to it.
        /// </summary>
        private async void OnAcceptClicked(object sender, EventArgs e)
        {

                // Preferences keeps this flag across app restarts. It is written before the root
                // page is swapped, so the flag is already stored when AdapterPage is built.
                Preferences.Set("PrivacyPolicyAccepted", true);
                
                // 切换到AdapterPage
                Application.Current.MainPage = new NavigationPage(new AdapterPage());
        }
        
        /// <summary>
        /// Runs when the decline button is pressed. It leaves the acceptance flag untouched, so
        /// nothing is recorded for a declined policy.
        /// </summary>
        private void OnRejectClicked(object sender, EventArgs e)
        {
            // DependencyService.Get returns the IAppCloser implementation registered for the
            // running platform. If no implementation is registered it returns null and this line
            // throws, so each platform must register one.
            DependencyService.Get<IAppCloser>().CloseApp();
        }
    }
}
