/*
 * Adds signalling to a packet peer: start an offer, take outgoing signals, apply remote ones.
 */
using System;

namespace GarleZa.Net.Transport;

public interface IRtcPacketPeer : IPacketPeer, IDisposable
{
	void StartOffer();
	bool TryTakeSignal(out RtcSignal signal);
	bool ApplySignal(RtcSignal signal);
	(string Local, string Remote)? SelectedCandidates() => null;
}
