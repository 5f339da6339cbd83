/*
 * Supplies each friend's campfire topic and lines. Topic names the subject, Curiosity gives a
 * short prompt, and Contribution and FollowUp give a spoken line chosen by the repeat flag.
 * HavenCampVisitState uses Topic to pick which topic bit a story sets and to check that a stored
 * friend and topic agree, so each of the seven named friends maps to its own topic. All four
 * methods are stateless comparison chains, and any friend not named, such as Midnight or an
 * undefined value, falls through to None or an empty string.
 */
namespace DradeRa.Community
{
    public static class HavenCampfireConversation
    {
        /// <summary>
        /// Seven friends map to seven distinct topics; changing a pairing makes saved story
        /// memories fail StoryCompany and so HavenCampVisitState.Valid().
        /// </summary>
        public static HavenCampfireTopic Topic(HavenFriend friend) =>
            friend == HavenFriend.Gale ? HavenCampfireTopic.SkyRoutes
            : friend == HavenFriend.Rosie ? HavenCampfireTopic.Windflowers
            : friend == HavenFriend.Glimmer ? HavenCampfireTopic.IslandMarks
            : friend == HavenFriend.Violet ? HavenCampfireTopic.MakingTogether
            : friend == HavenFriend.Tide ? HavenCampfireTopic.ShoreTreasures
            : friend == HavenFriend.Blaze ? HavenCampfireTopic.WarmMountain
            : friend == HavenFriend.Fern ? HavenCampfireTopic.HomeStories
            : HavenCampfireTopic.None;

        /// <summary>
        /// Returns an empty string for any friend without a prompt, as the two line methods below
        /// also do.
        /// </summary>
        public static string Curiosity(HavenFriend friend) =>
            friend == HavenFriend.Gale ? "Watch the sky"
            : friend == HavenFriend.Rosie ? "Listen to the flowers"
            : friend == HavenFriend.Glimmer ? "Wonder about the old marks"
            : friend == HavenFriend.Violet ? "Imagine something to make"
            : friend == HavenFriend.Tide ? "Listen to the shore"
            : friend == HavenFriend.Blaze ? "Wonder about the warm mountain"
            : friend == HavenFriend.Fern ? "Remember our home" : "";

        /// <summary>
        /// With repeat true each friend returns the first line of its pair, otherwise the second;
        /// the flag has no other effect.
        /// </summary>
        public static string Contribution(HavenFriend friend, bool repeat) =>
            friend == HavenFriend.Gale
                ? (repeat ? "That bright gap in the stars reminds me of our last soaring turn."
                    : "From above, the islands look like little resting places between the stars.")
            : friend == HavenFriend.Rosie
                ? (repeat ? "I wonder whether our Haven flowers hear the same breeze as these trees."
                    : "Listen. The leaves move first, then the flowers answer. Shall we listen with them?")
            : friend == HavenFriend.Glimmer
                ? (repeat ? "I've been wondering who hoped to meet again beside those old marks."
                    : "Do you think someone once left a mark on this island so a friend could find them?")
            : friend == HavenFriend.Violet
                ? (repeat ? "What could we make that remembers the company we have tonight?"
                    : "A little chime could keep the sound of a night like this, even after we go home.")
            : friend == HavenFriend.Tide
                ? (repeat ? "The shore sounds different tonight. Maybe tomorrow's tide will bring different treasures."
                    : "A wave goes out, another comes in. I like wondering what it will leave for us.")
            : friend == HavenFriend.Blaze
                ? (repeat ? "I still wonder what the mountain looks like from a safe place on its outer slopes."
                    : "The warm mountain glows far away. I'd like to learn its safe paths with friends someday.")
            : friend == HavenFriend.Fern
                ? (repeat ? "Tonight reminds me that looking after one another can include going somewhere together."
                    : "At Haven I listen for everyone settling. Here, I can hear you all beside me.") : "";

        /// <summary>
        /// Uses the same friend order and repeat convention as Contribution, so both lines for one
        /// friend come from matching branches.
        /// </summary>
        public static string FollowUp(HavenFriend friend, bool repeat) =>
            friend == HavenFriend.Gale
                ? (repeat ? "Let's remember this patch of sky when we next fly together." : "Choose a bright star. We can watch it from here; nobody has to leave the ground.")
            : friend == HavenFriend.Rosie
                ? (repeat ? "Let's listen for a different rhythm this time, then compare it with our Haven garden." : "Close your eyes for a moment. Later, we could follow Pinewatch's breeze to the flowers together.")
            : friend == HavenFriend.Glimmer
                ? (repeat ? "Perhaps the other island has an answer. We should look together, when we're ready." : "I'd like to look for a matching mark on the other island someday. Tonight, we can wonder who made it.")
            : friend == HavenFriend.Violet
                ? (repeat ? "We could try another shape next time, one that reminds us of this evening." : "Imagine a little shell chime or a carved reminder. We can make something personal when we're home.")
            : friend == HavenFriend.Tide
                ? (repeat ? "Let's compare tonight's waves with the next dawn. We don't have to take every find home." : "Count three waves with me. At dawn we might see what the water left along the shore.")
            : friend == HavenFriend.Blaze
                ? (repeat ? "A journey there should have places to stop and notice when it is time to turn back." : "We would stay on safe outer slopes, watch the signs and choose resting places. We can talk about the route first.")
            : friend == HavenFriend.Fern
                ? (repeat ? "I want a home where we remember to invite each other, even when there is nothing to finish." : "Tell me one small thing you like about Haven. I like knowing there will be a place for us when we return.") : "";
    }
}
