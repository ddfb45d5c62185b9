/*
 * Tests for LibraryState, the song list's view over a set of library entries: default ordering,
 * level and favourite filters, sort modes, search, and restoring a saved view. Each test builds a
 * fresh state from the same five songs through StateWithSongs, changes it only through its public
 * methods, then compares the visible titles in order. Where a method returns a bool, the test
 * checks it to show whether the call changed the view; a repeated call that changes nothing
 * returns false.
 */
using System.Collections.Generic;
using System.Linq;
using ProjectQuint.Core.Bms;
using ProjectQuint.Features.Library;
using ProjectQuint.Library;
using Xunit;

namespace ProjectQuint.Tests.Features
{
    public class LibraryStateTests
    {
        /// <summary>
        /// Derives the chart path and MD5 from the title, so "Blue Hour" gets the MD5
        /// "md5-blue-hour"; the restore test looks it up as " MD5-BLUE-HOUR ".
        /// </summary>
        private static SongLibraryEntry Song(string title, string artist, int level, bool favorite = false)
        {
            return new SongLibraryEntry
            {
                ChartPath = "/songs/" + title.Replace(' ', '_') + "/chart.bms",
                Metadata = new BmsMetadata { Title = title, Artist = artist, PlayLevel = level, Md5 = "md5-" + title.Replace(' ', '-').ToLowerInvariant() },
                IsFavorite = favorite
            };
        }

        private static LibraryState StateWithSongs()
        {
            var state = new LibraryState();
            // Levels are 12, 5, 0, 5 and 1, and two songs are favourites. The expectations below
            // list level 0 under UNRANKED, and two songs share level 5 so title tie-breaks can be
            // seen.
            state.ReplaceSongs(new[]
            {
                Song("Echo Road", "Vela", 12),
                Song("Amber Line", "Kiro", 5, favorite: true),
                Song("Cold Start", "Vela", 0),
                Song("Blue Hour", "Mono", 5),
                Song("Dawn Step", "Kiro", 1, favorite: true),
            });
            return state;
        }

        /// <summary>
        /// Takes VisibleSongs in view order; the random slot is not part of that list.
        /// </summary>
        private static string[] Titles(LibraryState state) => state.VisibleSongs.Select(song => song.DisplayTitle).ToArray();

        [Fact]
        public void SongsListByAscendingDifficultyBehindTheRandomSlot()
        {
            var state = StateWithSongs();

            Assert.Equal(SongSortMode.DifficultyAscending, state.SortMode);
            // Unranked songs come last; equal levels fall back to the title.
            Assert.Equal(new[] { "Dawn Step", "Amber Line", "Blue Hour", "Echo Road", "Cold Start" }, Titles(state));
            // "ALL CHARTS" comes first, then each distinct level in ascending order, then UNRANKED
            // for the level-0 song.
            Assert.Equal(new[] { "ALL CHARTS", "LEVEL 1", "LEVEL 5", "LEVEL 12", "UNRANKED" }, state.LevelFilters);
            // Five songs plus the random slot, which sits at index 0 and starts selected, so
            // SelectedSong is null.
            Assert.Equal(6, state.DisplayItemCount);
            Assert.True(state.IsRandomSelection);
            Assert.Null(state.SelectedSong);
            // Moving back from the random slot wraps to the last song.
            Assert.True(state.MoveSelection(-1));
            Assert.Equal("Cold Start", state.SelectedSong.DisplayTitle);
        }

        [Fact]
        public void LevelAndFavouriteFiltersNarrowTheView()
        {
            var state = StateWithSongs();

            // The filter name is matched without regard to case.
            Assert.True(state.ToggleLevelFilter("level 5"));
            Assert.Equal(new[] { "Amber Line", "Blue Hour" }, Titles(state));
            // Level filters add up: level 5 plus unranked.
            state.ToggleLevelFilter("UNRANKED");
            Assert.Equal(new[] { "Amber Line", "Blue Hour", "Cold Start" }, Titles(state));
            // Favourites-only narrows the level-filtered set; Amber Line is the only favourite
            // left in it.
            Assert.True(state.ToggleFavoritesOnly());
            Assert.Equal(new[] { "Amber Line" }, Titles(state));
            // Clearing levels leaves favourites-only on, so both favourites show, level 1 before
            // level 5.
            Assert.True(state.ClearLevelFilters());
            Assert.Equal(new[] { "Dawn Step", "Amber Line" }, Titles(state));
            Assert.False(state.ClearLevelFilters());
        }

        [Fact]
        public void ResortingKeepsTheSelectedSongSelected()
        {
            var state = StateWithSongs();
            state.SetSelectedIndex(4);
            Assert.Equal("Echo Road", state.SelectedSong.DisplayTitle);

            Assert.True(state.SetSortMode(SongSortMode.Title));
            Assert.Equal(new[] { "Amber Line", "Blue Hour", "Cold Start", "Dawn Step", "Echo Road" }, Titles(state));
            Assert.Equal("Echo Road", state.SelectedSong.DisplayTitle);
            Assert.False(state.SetSortMode(SongSortMode.Title));

            state.SetSortMode(SongSortMode.DifficultyDescending);
            // Levels 12, 5, 5, 1. The two level-5 songs keep title order, and unranked still sorts
            // last.
            Assert.Equal(new[] { "Echo Road", "Amber Line", "Blue Hour", "Dawn Step", "Cold Start" }, Titles(state));
            state.SetSortMode(SongSortMode.FavoritesFirst);
            // The two favourites come first, in ascending difficulty, then the rest in the same
            // order.
            Assert.Equal(new[] { "Dawn Step", "Amber Line", "Blue Hour", "Echo Road", "Cold Start" }, Titles(state));
            // Cycling wraps from the last mode back to the default.
            state.CycleSort();
            Assert.Equal(SongSortMode.DifficultyAscending, state.SortMode);
        }

        [Fact]
        public void SearchMatchesTitleAndArtistTokensAndClampsTheSelection()
        {
            var state = StateWithSongs();
            // Index 5 is the last song, Cold Start.
            state.SetSelectedIndex(5);

            // "vela" matches the artist field of both Vela songs.
            Assert.True(state.SetSearchQuery("vela"));
            Assert.Equal(new[] { "Echo Road", "Cold Start" }, Titles(state));
            // With the random slot at 0, Cold Start is now at index 2, which is also the last
            // index.
            Assert.Equal(2, state.SelectedIndex);
            Assert.False(state.SetSearchQuery("vela"));
            // A title hit ranks ahead of the sort order.
            state.SetSearchQuery("cold");
            Assert.Equal(new[] { "Cold Start" }, Titles(state));
            state.SetSearchQuery("nothing here");
            Assert.Empty(state.VisibleSongs);
            // With no match the random slot goes away too, so the count is 0 and nothing is
            // selected.
            Assert.Equal(0, state.DisplayItemCount);
            Assert.False(state.IsRandomSelection);
        }

        [Fact]
        public void RestoredViewStateDropsUnknownValuesAndReselectsTheSavedChart()
        {
            var state = StateWithSongs();

            // Level 99 and "ALL CHARTS" are not kept as selected levels, and sort mode 42 is not a
            // defined mode. The chart key is padded and upper-cased, yet it still finds Blue Hour.
            state.RestoreViewState(new List<string> { "LEVEL 5", "LEVEL 99", "ALL CHARTS" }, (SongSortMode)42, false, " MD5-BLUE-HOUR ");

            Assert.Equal(new[] { "LEVEL 5" }, state.SelectedLevelFilters);
            Assert.Equal(SongSortMode.DifficultyAscending, state.SortMode);
            Assert.Equal("Blue Hour", state.SelectedSong.DisplayTitle);
        }
    }
}
