/*
 * Checks the tracker's Arabic labels: the Language setting, Auto following the Arabic mod's flag,
 * and the Rtl helpers. Rtl.Shape turns letters into their presentation forms by position.
 * Rtl.Visual then orders a line for left-to-right drawing in IMGUI, keeping Latin and digit runs
 * in reading order, mirroring brackets and wrapping to a width. Draws are compared against already
 * shaped text.
 */
using System.Linq;
using QuestTracker.Example;
using UnityEngine;
using Xunit;

namespace QuestTracker.Tests;

/// <summary>The tracker's own labels in Arabic, shaped for IMGUI.</summary>
public class LanguageTests
{
    // "متبقي 380" (380 left) after "120 / 500", joined and laid out right to left.
    private const string ArabicStatus = "380 \uFEF2\uFED8\uFE92\uFE98\uFEE3   120 / 500";

    [Fact]
    public void Arabic_MakesThePanelsLabelsArabicAndShaped()
    {
        Game.Start("[Panel]\nLanguage = Arabic\n");
        Game.Track("a_ogre");
        Host.Wait(0.5f);
        Assert.True(Game.Draws(ArabicStatus));
        // No drawn text holds Arabic letters from the U+0621 to U+064A block; all of them were
        // turned into presentation forms.
        Assert.DoesNotContain(Host.Texts, d => d.Text.Any(c => c >= '\u0621' && c <= '\u064a'));
    }

    [Fact]
    public void Auto_FollowsTheArabicModsFlag_AndEnglishForcesEnglish()
    {
        Game.Start();
        Game.Track("a_ogre");
        Host.Wait(0.5f);
        Assert.True(Game.Draws("120 / 500   380 to go"));

        // With Language left on Auto, setting the Arabic mod's flag switches the labels on the
        // next refresh.
        MegabonkArabic.Plugin.ArabicOn = true;
        Host.Wait(0.5f);
        Assert.True(Game.Draws(ArabicStatus));

        // English overrides the flag.
        Plugin.Cfg.Language.Value = "English";
        Host.Wait(0.5f);
        Assert.True(Game.Draws("120 / 500   380 to go"));
    }

    [Fact]
    public void Shape_JoinsLettersByPosition_AndLamAlefIntoOne()
    {
        // Shape keeps logical order; the bracket case below shows Visual giving the same two forms
        // swapped.
        Assert.Equal("\uFE91\uFE90", Rtl.Shape("بب"));
        Assert.Equal("\uFEB3\uFEFC\uFEE1", Rtl.Shape("سلام"));
        Assert.Equal("\uFEFB", Rtl.Shape("لا"));
        Assert.Equal("\uFE8D\uFE8F", Rtl.Shape("اب"));
    }

    [Fact]
    public void Visual_KeepsLatinAndNumbersInOrder_AndMirrorsBrackets()
    {
        var style = new GUIStyle();
        // The Latin run and the number keep their reading order and come first, because the Arabic
        // word now ends the line on the right.
        Assert.StartsWith("HP 50% ", Rtl.Visual("بب HP 50%", style, 0f));
        Assert.StartsWith("١٢٣ ", Rtl.Visual("بب ١٢٣", style, 0f));
        var bracketed = Rtl.Visual("(بب)", style, 0f);
        Assert.Equal("(\uFE90\uFE91)", bracketed);
        // Text without Arabic comes back unchanged.
        Assert.Equal("plain text", Rtl.Visual("plain text", style, 0f));
    }

    [Fact]
    public void Visual_WrapsToTheWidth_KeepingEachLineRightToLeft()
    {
        var style = new GUIStyle { wordWrap = true, fontSize = 10 };
        var text = "تم حفظ قائمة المهام في الملف الذي يمكنك فتحه لاحقا";
        // A width of 100 forces wrapping, and each line is ordered on its own.
        var lines = Rtl.Visual(text, style, 100f).Split('\n');

        Assert.True(lines.Length > 1);
        // A line may be wider than the limit only when it is a single word that cannot be broken.
        Assert.All(lines, l => Assert.True(style.CalcSize(new GUIContent(l)).x <= 100f || !l.Contains(' ')));
        // The first words of the text end the first line, which reads right to left.
        Assert.EndsWith(" \uFEE2\uFE97", lines[0]);
    }
}
