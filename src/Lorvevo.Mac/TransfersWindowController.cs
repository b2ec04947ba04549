/*
 * Hand-written half of the transfers window controller: the instance the transfers screen reaches,
 * the window height last set, and whether a pop-up is open (losing focus then keeps the window).
 */
using System.Runtime.InteropServices;

namespace Lorvevo.Mac
{
	public partial class TransfersWindowController
	{
		public static TransfersWindowController Instance { get; private set; }

		NFloat _height;

		public bool ShowingPopup { get; set; }
	}
}
