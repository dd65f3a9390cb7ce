/*
 * Holds UI sprites that are assigned either as serialized arrays on the asset or at runtime
 * through Configure, and hands them to UI code by simulation enum, skill node or class. Each keyed
 * lookup walks one array and returns the first entry whose key matches, so a later entry with a
 * duplicate key is shadowed. Class icons are indexed by the enum's integer value instead of being
 * searched. Single sprites such as Dash or Gold are exposed as plain properties.
 */
using System;
using Conflux.Sim;
using UnityEngine;


namespace Conflux.UI {

/// <summary>
/// Named UI sprites (relics, keystones, tree nodes, equipment slots, room types, rewards,
/// modifiers, classes), stored as per-type ARRAYS of small {Id, Sprite} entries.
/// Lookups are LINEAR scans over these arrays. Returns null on a miss so callers keep
/// their drawn/placeholder fallbacks.
/// </summary>
public sealed class RunIcons : ScriptableObject {
	[Serializable] public struct RelicEntry { public RelicId Relic; public Sprite Icon; public Sprite Large; }
	[Serializable] public struct KeystoneEntry { public RuleId Rule; public Sprite Icon; public Sprite Large; }
	[Serializable] public struct SlotEntry { public EquipSlot Slot; public Sprite Icon; }
	[Serializable] public struct RoomEntry { public RoomType Room; public Sprite Icon; }
	[Serializable] public struct NodeEntry { public string Node; public Sprite Icon; public Sprite Large; }
	[Serializable] public struct RewardEntry { public RoomReward Reward; public Sprite Icon; }
	[Serializable] public struct ModifierEntry { public RoomModifier Modifier; public Sprite Icon; }

	/// <summary>
	/// Starting as empty arrays means a fresh instance scans zero entries and returns null instead
	/// of throwing.
	/// </summary>
	[SerializeField] private RelicEntry[] _relics = Array.Empty<RelicEntry>();
	[SerializeField] private KeystoneEntry[] _keystones = Array.Empty<KeystoneEntry>();
	[SerializeField] private NodeEntry[] _nodes = Array.Empty<NodeEntry>();
	[SerializeField] private SlotEntry[] _slots = Array.Empty<SlotEntry>();
	[SerializeField] private RoomEntry[] _rooms = Array.Empty<RoomEntry>();
	[SerializeField] private RewardEntry[] _rewards = Array.Empty<RewardEntry>();
	[SerializeField] private ModifierEntry[] _modifiers = Array.Empty<ModifierEntry>();
	[SerializeField] private Sprite[] _classIcons = Array.Empty<Sprite>();

	/// <summary>
	/// Replaces every table and every single sprite in one call. Any array passed as null becomes
	/// an empty array, so the lookup loops never see null. A null single sprite is stored as is,
	/// and its property then returns null.
	/// </summary>
	public void Configure(RelicEntry[] relics, KeystoneEntry[] keystones, Sprite dash, Sprite gold,
		RoomEntry[] rooms, RewardEntry[] rewards, ModifierEntry[] modifiers, Sprite hubWaystone = null,
		Sprite hubLedger = null, Sprite[] classIcons = null, SlotEntry[] slots = null, Sprite lockIcon = null,
		Sprite hubCompanions = null, Sprite hubWardrobe = null, NodeEntry[] nodes = null) {
		_nodes = nodes ?? Array.Empty<NodeEntry>();
		_hubCompanions = hubCompanions;
		_hubWardrobe = hubWardrobe;
		_lock = lockIcon;
		_slots = slots ?? Array.Empty<SlotEntry>();
		_hubWaystone = hubWaystone;
		_hubLedger = hubLedger;
		_classIcons = classIcons ?? Array.Empty<Sprite>();
		_modifiers = modifiers ?? Array.Empty<ModifierEntry>();
		_rewards = rewards ?? Array.Empty<RewardEntry>();
		_relics = relics ?? Array.Empty<RelicEntry>();
		_keystones = keystones ?? Array.Empty<KeystoneEntry>();
		_dash = dash; _gold = gold; _rooms = rooms ?? Array.Empty<RoomEntry>();
	}

	public Sprite Dash => _dash;
	public Sprite Gold => _gold;
	public Sprite Lock => _lock;
	public Sprite HubWaystone => _hubWaystone;
	public Sprite HubLedger => _hubLedger;
	public Sprite HubCompanions => _hubCompanions;
	public Sprite HubWardrobe => _hubWardrobe;
	[SerializeField] private Sprite _dash, _gold, _lock, _hubWaystone, _hubLedger, _hubCompanions, _hubWardrobe;

	/// <summary>
	/// The index is the ClassId's integer value, so the array order must follow the enum's values.
	/// For example, a value of 2 with only two icons assigned is out of range and yields null.
	/// </summary>
	public Sprite ForClass(ClassId cls) {
		int i = (int)cls;
		return (i >= 0 && i < _classIcons.Length) ? _classIcons[i] : null;
	}

	public Sprite For(RelicId relic) { foreach (var e in _relics) if (e.Relic == relic) return e.Icon; return null; }
	/// <summary>
	/// Uses the same relic entry as For(RelicId), so an entry with Icon set but Large empty returns
	/// null only from this method.
	/// </summary>
	public Sprite Large(RelicId relic) { foreach (var e in _relics) if (e.Relic == relic) return e.Large; return null; }
	public Sprite For(EquipSlot slot) { foreach (var e in _slots) if (e.Slot == slot) return e.Icon; return null; }
	public Sprite For(RuleId keystone) { foreach (var e in _keystones) if (e.Rule == keystone) return e.Icon; return null; }
	// Large sprite for a typed tree node.
	public Sprite Large(SkillNode node) {
		// Nodes carrying a rule resolve through the keystone table. Only nodes with RuleId.None
		// fall back to matching their Name against the node entries with case-sensitive ordinal
		// string equality.
		if (node.Rule != RuleId.None) return Large(node.Rule);
		foreach (var e in _nodes) if (e.Node == node.Name) return e.Large;
		return null;
	}
	public Sprite Large(RuleId keystone) { foreach (var e in _keystones) if (e.Rule == keystone) return e.Large; return null; }
	public Sprite For(RoomType room) { foreach (var e in _rooms) if (e.Room == room) return e.Icon; return null; }
	public Sprite For(RoomReward reward) { foreach (var e in _rewards) if (e.Reward == reward) return e.Icon; return null; }

	public Sprite For(RoomModifier modifier) {
		// Horde shares Brood's icon and Escort shares Shrouded's, so only Brood and Shrouded
		// entries need assigning; an entry keyed Horde or Escort is never reached.
		if (modifier == RoomModifier.Horde) modifier = RoomModifier.Brood;
		if (modifier == RoomModifier.Escort) modifier = RoomModifier.Shrouded;
		foreach (var e in _modifiers) if (e.Modifier == modifier) return e.Icon;
		return null;
	}
}

}
