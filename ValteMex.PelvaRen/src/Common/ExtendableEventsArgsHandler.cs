/*
 * Declares the callback signature for events that pass their sender and an ExtendableEventArgs.
 */
namespace ValteMex.PelvaRen.Common
{
	public delegate void ExtendableEventArgsHandler(object sender, ExtendableEventArgs e);
}
