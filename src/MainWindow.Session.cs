/*
 * Declares a private nested record that pairs an Account with a cookie string.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace Brivizo;

public partial class MainWindow : Window
{
	/// <summary>
	/// Being a record, two sessions are equal when both Account and Cookies match by their own
	/// equality.
	/// </summary>
	private record Session(Account Account, string Cookies);
}
