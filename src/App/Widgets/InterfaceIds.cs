using System;
using a;

namespace App.Widgets
{
    public class InterfaceIds
    {
		public InterfaceIds() {  }

		/// <summary>
		/// Parsed once at type initialization; a malformed string makes every access throw.
		/// </summary>
		public static Guid InterfaceId = new Guid(Literals.bbi());
	}
}
