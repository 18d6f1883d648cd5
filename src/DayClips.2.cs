using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace LannoDor;

/// <summary>
/// The crew's day: each player's clips from today's moon, shared once the ship is back.
///
/// Everything is gated on the ship having landed on a moon during this round and then
/// returned to orbit (inShipPhase again).
///
/// Host, when a player ships today's day clip: kept (capped per player and in total, no
/// duplicates), and a "slot,id,name,why,moon,clock" list goes to everyone.
///
/// Everyone: that list is parsed into entries; OwnFile and Crew resolve an entry to the
/// local clip or to the clip a crewmate sent.
/// </summary>
static partial class DayClips
{
}
