using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>
/// The three cards put in front of one member's eyes, derived from the run alone.
///
/// The offer draws on a sub-seed of the run seed, so every teammate derives the same three, and every accept
/// can recompute it instead of trusting the client.
/// </summary>
public static class CardOffers
{
    public const int HandSize = 3;

    /// <summary>Folded into every sub-seed so card draws use their own stream.</summary>
    private const int Salt = 0x43_41_52_44; // 'CARD'

    /// <summary>FNV-1a over the salt and each input, byte by byte, low byte first.</summary>
    public static int SubSeed(int runSeed, int seat, int cardLevel)
    {
        uint h = 2166136261;
        Mix(ref h, Salt);
        Mix(ref h, runSeed);
        Mix(ref h, seat);
        Mix(ref h, cardLevel);
        return (int)h;
    }

    /// <summary>
    /// Fill <paramref name="into"/> with the three cards shown to <paramref name="seat"/> while their hand is
    /// level <paramref name="cardLevel"/>. Entries past the eligible count are <see cref="Card.None"/>.
    ///
    /// <para>Weighted without replacement: each draw takes a card with probability proportional to its weight.
    /// New abilities are offered only while the spellbook holds fewer than three spells.</para>
    /// </summary>
    public static void Roll(int runSeed, int seat, int cardLevel, RunPlayer kit, Card[] into)
    {
        // The spellbook limit of three must match the one in CanReroll and Reroll, or the rerolled
        // hand would not line up with the original.
        List<Card> eligible = Eligible(kit, kit.Spellbook.Count < 3);
        SimRandom rng = new(SubSeed(runSeed, seat, cardLevel));
        ClassDef seatClass = ClassCatalog.Get(kit.Class);
        int filled = 0;
        Draw(eligible, seatClass.Element, rng, into, ref filled);
        while (filled < HandSize)
            into[filled++] = Card.None;
    }

    /// <summary>
    /// True iff a dealt, not yet rerolled hand still has an eligible card that is not currently in it.
    /// </summary>
    public static bool CanReroll(RunPlayer member)
    {
        // HandLevel 0 means no hand has been dealt yet.
        if (member.HandLevel == 0 || member.HandRerolled)
            return false;
        foreach (Card candidate in Eligible(member, member.Spellbook.Count < 3))
            if (!InHand(member.Hand, candidate))
                return true;
        return false;
    }

    /// <summary>
    /// <b>Spend</b> the hand's reroll: deal a fresh hand, drawing first from eligible cards not currently shown
    /// and only then from the ones that were, and mark the hand as rerolled.
    /// </summary>
    internal static void Reroll(int runSeed, RunPlayer member)
    {
        // held is narrowed to eligible cards not in the current hand. The ones now showing move to
        // unseen and are drawn only if held runs out.
        List<Card> held = Eligible(member, member.Spellbook.Count < 3);
        List<Card> unseen = new(3);
        for (int i = held.Count - 1; i >= 0; i--)
            if (InHand(member.Hand, held[i]))
            {
                unseen.Add(held[i]);
                held.RemoveAt(i);
            }

        // The low bit is forced on so the reroll seed cannot equal a seed built from an even key.
        // The seat here is PlayerId, while Roll is given a seat by its caller.
        SimRandom rng = new(SubSeed(runSeed, member.PlayerId, member.HandKey() | 1));
        ClassDef mine = ClassCatalog.Get(member.Class);
        int filled = 0;
        Draw(held, mine.Element, rng, member.Hand, ref filled);
        Draw(unseen, mine.Element, rng, member.Hand, ref filled);
        while (filled < HandSize)
            member.Hand[filled++] = Card.None;
        member.HandRerolled = true;
    }

    private static bool InHand(Card[] hand, in Card card)
    {
        foreach (Card held in hand)
            if (held.Kind == card.Kind && held.Ability == card.Ability
                && held.Facet == card.Facet && held.Tier == card.Tier)
                return true;
        return false;
    }

    /// <summary>Weighted draw without replacement from whatever <paramref name="eligible"/> still holds.</summary>
    private static void Draw(List<Card> eligible, Element classElement, SimRandom rng,
        Card[] into, ref int filled)
    {
        while (filled < HandSize && eligible.Count > 0)
        {
            int total = 0;
            foreach (Card card in eligible)
                total += Weight(card, classElement);
            // total is always positive because every weight is at least 2. Using modulo gives a
            // slight bias toward low draws when total does not divide 2^32.
            int draw = (int)(rng.NextUInt() % (uint)total);
            for (int i = 0; i < eligible.Count; i++)
            {
                Card card = eligible[i];
                draw -= Weight(card, classElement);
                // The first card that drives draw below zero is taken. With weights 6, 3 and 2,
                // draws 0-5 pick the first card, 6-8 the second and 9-10 the third.
                if (draw >= 0)
                    continue;
                into[filled++] = card;
                eligible.RemoveAt(i);
                break;
            }
        }
    }

    /// <summary>
    /// Every card legal for this kit - the hand and the reroll read the <em>same</em> list.
    ///
    /// <para>New abilities only when <paramref name="slotFree"/>. For each slotted ability: a tier-up for every
    /// owned facet below tier three and, while fewer than two facets are owned, every facet it does not hold.</para>
    /// </summary>
    private static List<Card> Eligible(RunPlayer kit, bool slotFree)
    {
        List<Card> cards = new();
        if (slotFree)
            foreach (AbilityId id in FacetCatalog.Draftable)
                if (Kits.Position(kit, id) < 0)
                    cards.Add(new Card(CardKind.NewAbility, id, FacetId.None, 0));

        // There are four ability positions, each owning facet slots position * 2 and position * 2
        // + 1.
        for (int position = 0; position <= 3; position++)
        {
            AbilityId id = Kits.AbilityAt(kit, position);
            if (id == AbilityId.None)
                continue;
            int owned = 0;
            for (int k = 0; k < 2; k++)
            {
                int facet = position * 2 + k;
                if (kit.Facets[facet] == FacetId.None)
                    continue;
                owned++;
                if (kit.FacetTiers[facet] < 3)
                    cards.Add(new Card(CardKind.TierUp, id, kit.Facets[facet],
                        kit.FacetTiers[facet] + 1));
            }
            // A new facet is offered only while a position has a free facet slot, and then for
            // every facet of that ability not yet held.
            if (owned < 2)
                foreach (FacetDef def in FacetCatalog.For(id))
                    if (Kits.Tier(kit, id, def.Id) == 0)
                        cards.Add(new Card(CardKind.NewFacet, id, def.Id, 1));
        }
        return cards;
    }

    private static int Weight(Card card, Element classElement)
    {
        switch (card.Kind)
        {
            case CardKind.NewAbility:
                // Off-element abilities stay reachable at lower odds.
                return AbilityCatalog.Get(card.Ability).Element == classElement
                    ? 6 : 4;
            case CardKind.NewFacet:
                return 3;
            default:
                return 2;
        }
    }

    private static void Mix(ref uint h, int value)
    {
        uint u = unchecked((uint)value);
        for (int i = 0; i < 4; i++)
        {
            // FNV-1a is applied to each of the four bytes, lowest byte first. The results must
            // stay bit-identical on every client.
            h = (h ^ ((u >> (8 * i)) & 0xff)) * 16777619;
        }
    }
}
