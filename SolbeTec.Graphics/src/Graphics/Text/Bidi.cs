using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Graphics.Text;

/// <summary>
/// Bi-Di algorithm as per UAX #9 defined by the Unicode Consortium.
/// This implementation is based on the unicode specification, and is not explicitly optimized.
/// </summary>
internal static class Bidi
{
    private const int MaxDepth = 125;

    public static IReadOnlyList<TextRun> ResolveTextRuns(ReadOnlySpan<char> text)
    {
        // We don't do anything for empty text.
        if (text == null! || text.IsEmpty)
        {
            // The same shared single-entry list is returned for empty input and for text that
            // filters down to nothing. A caller always receives at least one run.
            return TextRun.EmptyRuns; // no need to do anything else
        }

        //
        // Algorithm from the standard as it maps:
        //

        // P2, P3.
        
        // First, character information is gathered.
        CharacterInformation[] characters = ClassifyCharacters(text);

        // The base level is always left-to-right.
        int baseLevel = 0;

        // X1.
        // All explicit embedding codes affect following characters.
        SetExplicitDirections(characters, characters.Length, baseLevel);

        // X6a, X6anew.
        // The isolating run sequences are determined at once. They are used for the
        // implementation of the W and N rules.
        int validCharactersCount = RemoveObsoleteCharacters(characters, characters.Length);

        // Technically X8 was executed earlier, but there are no rules that follow X1 and before X6a, so I only moved the
        //   early quick-outs to after.
        if (validCharactersCount == 0)
        {
            // This is reached when every character was an embedding control, a PDF or a BN. Each
            // of these is removed by X9.
            return TextRun.EmptyRuns;
        }

        // Only the first validCharactersCount entries are meaningful. RemoveObsoleteCharacters
        // compacted the array in place and left stale entries beyond that count.
        List<IsolatingRunSequence> isolatingRunSequences =
            BuildIsolatingRunSequences(characters, validCharactersCount, baseLevel);

        // X10.
        // For each run compute start-of-run (sor) and end-of-run (eor) directions.
        // They are used to resolve weak and neutral types in the following section.
        int runSequencesCount = isolatingRunSequences.Count;
        for (int i = 0; i < runSequencesCount; i++)
        {
            IsolatingRunSequence run = isolatingRunSequences[i];

            // W1-W7 Rules.
            ResolveWeakTypes(run);

            // N0 Rule. N1-N3 Rules.
            ResolveNeutralTypes(run);

            // Resolve implicit levels.
            ResolveImplicitLevels(run);
        }

        // We write the results back into the original array, but technically we can just rebuild the array from the
        // isolating run sequences again.
        // We need it here to do the L1 reset anyway, so we can safe the second copy.
        // We restructure the original array so we can also use it for the rest of the resolution.
        int validCharactersIndex = 0;
        // Characters are copied in sequence order, so sequences merged across isolates appear here
        // out of string order. StringIndex still refers to the filtered array.
        CharacterInformation[] newCharacterInfos = new CharacterInformation[validCharactersCount];
        for (int i = 0; i < isolatingRunSequences.Count; i++)
        {
            IsolatingRunSequence run = isolatingRunSequences[i];
            for (int j = 0; j < run.Characters.Count; j++)
                newCharacterInfos[validCharactersIndex++] = run.Characters[j];
        }

        // From here on, characters holds only the filtered and resolved entries. Its length equals
        // validCharactersCount.
        characters = newCharacterInfos;

        // L1 Rule. L2 Rule.
        ResetEmbeddingLevels(characters, validCharactersIndex, baseLevel);
        // L1 must run before L2, because the reordering depends on the reset levels of whitespace
        // and separators.
        ReorderResolvedLevels(characters, validCharactersIndex);

        // Patches a hole where a change in direction is not considered end-of-character.
        // We not only collapse text-runs together, we also create break oppertunities.

        // Generate the segmentated text runs.
        validCharactersIndex = 0;
        // Each segment starts with its direction as the parity of its embedding level: 0 for
        // left-to-right and 1 for right-to-left.
        int segmentStartedAtIndex = characters[0].EmbeddingLevel & 1;

        List<TextRun> textRuns = new List<TextRun>(isolatingRunSequences.Count);
        for (int i = 0; i < validCharactersCount; i++)
        {
            CharacterInformation info = characters[i];
            // A new text run starts wherever the resolved class changes between neighbours in
            // display order. A level change that keeps the same class does not split the run.
            if (i > 0 && info.Class != characters[i - 1].Class)
            {
                // For the far-end of text we want to maintain unified behaviour.
                // So even if a text run only contains right-to-left, we are still storing a range from the left-most
                // character to the right-most instead of from right-most to left-most.
                bool flipSegment = segmentStartedAtIndex != 0;
                // A right-to-left segment is stored from its left-most character. Its first
                // display character then has the highest original index, so its start is shifted
                // by one. A left-to-right segment shifts its end instead. TextRun swaps start and
                // end so that StartIndex is never greater than EndIndex.
                int rightToLeftOffset = flipSegment ? 1 : 0;
                int leftToRightOffset = !flipSegment ? 1 : 0;

                textRuns.Add(new TextRun(
                    characters[validCharactersIndex].OriginalIndex + rightToLeftOffset,
                    characters[i - 1].OriginalIndex + leftToRightOffset,
                    segmentStartedAtIndex)
                );

                // Reset segment
                segmentStartedAtIndex = info.EmbeddingLevel & 1;
                validCharactersIndex = i;
            }
        }

        bool flipEndSegment = segmentStartedAtIndex != 0;
        int rightToLeftOffset1 = flipEndSegment ? 1 : 0;
        int leftToRightOffset1 = !flipEndSegment ? 1 : 0;

        // The final segment is closed here because the loop only emits a run when the class
        // changes.
        textRuns.Add(new TextRun(
            characters[validCharactersIndex].OriginalIndex + rightToLeftOffset1,
            segmentStartedAtIndex == 1 ? characters[validCharactersCount - 1].OriginalIndex + leftToRightOffset1 : text.Length,
            segmentStartedAtIndex)
        );

        return textRuns;
    }

    public static void ResolveTextMetadata(ReadOnlySpan<char> text, out BidiClass oDirection, out bool oIsLatin1)
    {
        bool isLatin1 = true;
        // The span is compared to null by value, so this test is the same as the IsEmpty test.
        // Empty text reports left-to-right and ASCII.
        if (text == null || text.IsEmpty)
        {
            oIsLatin1 = isLatin1;
            oDirection = BidiClass.L;
            return; // no need to do anything else
        }
        
        BidiClass textDir = BidiClass.Unknown;
        for (int i = 0, count = text.Length; i < count; i++)
        {
            char character = text[i];
            BidiClass dir = (BidiClass)BidiTypes.Char[character];
            // This is a coarse split. R, AL and the right-to-left explicit codes count as
            // right-to-left. Everything else, including digits, spaces and neutrals, counts as
            // left-to-right.
            BidiClass textBasicDir = dir == BidiClass.R || dir == BidiClass.AL || dir == BidiClass.RLE || dir == BidiClass.RLO || dir == BidiClass.RLI ? BidiClass.R : BidiClass.L;
            
            // Once a non-ASCII character is found, the flag stays false. Later characters are not
            // checked again.
            if (isLatin1) // don't construct the charinfo array just to check for isLatin1 after.
            {
                isLatin1 = char.IsAscii(character);
            }
            
            if (i == 0)
            {
                textDir = textBasicDir == BidiClass.L ? BidiClass.L : BidiClass.R;
            }
            else if (textDir != textBasicDir)
            {
                // As soon as two characters disagree, the direction becomes Unknown and the scan
                // stops. isLatin1 then reflects only the characters read so far. For example, with
                // "aאb" the loop stops at index 1 and reports isLatin1 false; with "a b" it runs
                // to the end.
                textDir = BidiClass.Unknown;
                break;
            }
        }

        oIsLatin1 = isLatin1;
        oDirection = textDir;
    }
    
    private static CharacterInformation[] ClassifyCharacters(ReadOnlySpan<char> text)
    {
        int count = text.Length;
        CharacterInformation[] characters = new CharacterInformation[count];

        for (int i = 0; i < count; i++)
        {
            char character = text[i];
            // The class table is indexed by the UTF-16 code unit. Surrogate pairs are therefore
            // classified per half, not per code point.
            BidiClass type = (BidiClass)BidiTypes.Char[character];
            
            characters[i] = new CharacterInformation
            {
                Character = character,
                Class = type,
                EmbeddingLevel = 0,
                StringIndex = i,
                OriginalIndex = i,
                MatchingIsolateInitiator = -1
            };
        }
        
        for (int i = 0; i < count; i++)
        {
            CharacterInformation info = characters[i];
            // Every non-initiator is given -1 for its PDI link. A PDI keeps the initiator link set
            // when its opener was scanned, because the opener always comes before it.
            if (!DirectionIsIsolateInitiator(info.Class)) // (LRI, RLI, FSI)
            {
                info.MatchingPdiIndex = -1;
                if (info.Class != BidiClass.PDI)
                    info.MatchingIsolateInitiator = -1;
            }
            else
            {
                int isolationLevel = 1;
                int j = i + 1;
                for (; j < count; j++) // candidate search.
                {
                    CharacterInformation matchInfo = characters[j];
                    // Nested initiators raise the depth, so a PDI only matches the initiator at
                    // the same nesting depth. Example: in LRI RLI PDI PDI, the first LRI matches
                    // the second PDI.
                    if (DirectionIsIsolateInitiator(matchInfo.Class)) // The same logic does not apply, 
                    {
                        isolationLevel++;
                    }
                    else if (matchInfo.Class == BidiClass.PDI)
                    {
                        if (--isolationLevel == 0)
                        {
                            info.MatchingPdiIndex = j;
                            matchInfo.MatchingIsolateInitiator = i;
                            break;
                        }
                    }
                }

                // An initiator without a matching PDI points one past the end. Forward skips that
                // jump to this index therefore end the scan.
                if (j >= count) // no PDI.
                    info.MatchingPdiIndex = count;
            }
        }

        return characters;
    }
    
    // Introduced in rewrite
    private static int ResolveParagraphEmbeddingLevel(CharacterInformation[] characters)
    {
        // This method is not called. The paragraph level is fixed at 0 by ResolveTextRuns.
        int paragraphLevel = 0;
        for (int i = 0, count = characters.Length; i < count; i++)
        {
            BidiClass type = characters[i].Class;
            if (DirectionIsStrong(type))
            {
                if (DirectionIsR(type))
                {
                    paragraphLevel = 1; // type is R or AL.
                }

                break;
            }
            
            if (DirectionIsIsolateInitiator(type))
            {
                // The loop's i++ resumes right after the matching PDI. The contents of the isolate
                // are never used for the paragraph direction.
                i = characters[i].MatchingPdiIndex; // if count then we don't need to jump to the matching PDI.
            }
        }

        return paragraphLevel;
    }

    private static void SetExplicitDirections(CharacterInformation[] characters, int charactersCount, int baseLevel)
    {
        // Rule X1. The stack holds runs of characters.
        // Basically we should have a stack length of unbounded size.
        // However, since 125 is explicitly given, I take it that the reference implementation allocates it on stack.
        // I don't see the correctness of this since you should be able to recurse to infinitely many nested
        // isolated sequences, and the stack is only popped in RLE, RLO, LRE, LRO, RLI, LRI, FSI and PDF.
        // Seeing as I won't follow through w/ implementing other rules if we reach 125, I'll leave it in for now.
        // Yeah, they used the stackalloc keyword.
        Stack<DirectionalStatus> directionalStatusStack = new Stack<DirectionalStatus>(MaxDepth + 2);

        directionalStatusStack.Push(new DirectionalStatus
        {
            EmbeddingLevel = baseLevel,
            DirectionalIsolate = false,
            DirectionalOverride = BidiClass.Unknown
        });

        // The current algorithm constitutes around 4 subalgorithmic passes.
        // Classifying, X1, X6a(?), X10, link W-N-L-1
        // X1 is the only rule that handles explicit layout characters.

        int overflowIsolateCount = 0; // rule X2 and X3.
        int overflowEmbeddingCount = 0;
        int validIsolateCount = 0;

        for (int i = 0; i < charactersCount; i++)
        {
            CharacterInformation currentInfo = characters[i];
            BidiClass type = currentInfo.Class;
            switch (type)
            {
                case BidiClass.LRE: // rule X2, X3, X4, X5. Embedding initiators are sort of similar.
                case BidiClass.RLE:
                case BidiClass.LRO:
                case BidiClass.RLO:
                case BidiClass.LRI:
                case BidiClass.RLI:
                case BidiClass.FSI:
                {
                    // Rule X5a, X5b, X5c.
                    DirectionalStatus previousStatus = directionalStatusStack.Peek();
                    // FSI is counted here as an isolate, before it is resolved to LRI or RLI below.
                    bool isIsolate = type == BidiClass.LRI | type == BidiClass.RLI | type == BidiClass.FSI;
                    if (isIsolate)
                    {
                        currentInfo.EmbeddingLevel = previousStatus.EmbeddingLevel;

                        if (previousStatus.DirectionalOverride != BidiClass.Unknown)
                        {
                            currentInfo.Class = previousStatus.DirectionalOverride;
                        }
                    }

                    if (type == BidiClass.FSI)
                    {
                        // Introduced in rewrite.
                        // Setting to same as rule P2 and P3.
                        int sectionEnd = currentInfo.MatchingPdiIndex;
                        // MatchingPdiIndex is -1 only for non-initiators. For an FSI it is either
                        // the PDI index or count, so this fallback does not trigger for FSI.
                        if (sectionEnd == -1)
                            sectionEnd = charactersCount;
                        
                        int isRightToLeft = 0;
                        for (int j = i + 1; j < sectionEnd; j++)
                        {
                            CharacterInformation search = characters[j];
                            if (DirectionIsStrong(search.Class))
                            {
                                if (DirectionIsR(search.Class))
                                {
                                    isRightToLeft = 1; // type is R or AL.
                                }

                                break;
                            }

                            if (DirectionIsIsolateInitiator(search.Class))
                            {
                                // The isolate's contents are skipped, so an FSI takes its
                                // direction only from strong characters at its own level.
                                j = characters[j].MatchingPdiIndex; // if count then we don't need to jump to the matching PDI.
                            }
                        }

                        type = isRightToLeft == 1 ? BidiClass.RLI : BidiClass.LRI;
                    }
                    
                    int nextEmbeddingLevel;
                    if (type == BidiClass.RLE || type == BidiClass.RLO || type == BidiClass.RLI)
                    {
                        nextEmbeddingLevel = previousStatus.EmbeddingLevel;
                        // This gives the least odd level above the current one. Example: 0 becomes
                        // 1, and 1 becomes 3.
                        nextEmbeddingLevel = (nextEmbeddingLevel & 0b1) != 0 ? nextEmbeddingLevel + 2 : nextEmbeddingLevel + 1;
                    }
                    else
                    {
                        nextEmbeddingLevel = previousStatus.EmbeddingLevel;
                        // This gives the least even level above the current one. Example: 0
                        // becomes 2, and 1 becomes 2.
                        nextEmbeddingLevel = (nextEmbeddingLevel & 0b1) == 0 ? nextEmbeddingLevel + 2 : nextEmbeddingLevel + 1;
                    }

                    // Any overflow already pending blocks further pushes, even if the new level
                    // would fit. MaxDepth is 125.
                    if (nextEmbeddingLevel <= MaxDepth && overflowEmbeddingCount == 0 && overflowIsolateCount == 0)
                    {
                        if (isIsolate)
                        {
                            validIsolateCount++;
                        }

                        // Push entry to stack.
                        directionalStatusStack.Push(new DirectionalStatus
                        {
                            EmbeddingLevel = nextEmbeddingLevel,
                            DirectionalOverride = type switch
                            {
                                BidiClass.LRO => BidiClass.L,
                                BidiClass.RLO => BidiClass.R,
                                _ => BidiClass.Unknown
                            },
                            DirectionalIsolate = isIsolate
                        });
                    }
                    else
                    {
                        if (isIsolate)
                        {
                            overflowIsolateCount++;
                        }
                        else if (overflowIsolateCount == 0)
                        {
                            overflowEmbeddingCount++;
                        }
                    }

                    break;
                }
                case BidiClass.PDI:
                {
                    // Rule X6a.
                    // The code is a bit confusing.
                    if (overflowIsolateCount > 0)
                    {
                        overflowIsolateCount--;
                    }
                    else if (validIsolateCount != 0)
                    {
                        overflowEmbeddingCount = 0;
                        // Embeddings opened inside the isolate are discarded together with the
                        // isolate entry itself, which is why the loop pops down to it.
                        while (!directionalStatusStack.Peek().DirectionalIsolate)
                            directionalStatusStack.Pop();

                        directionalStatusStack.Pop();
                        validIsolateCount--;
                    }

                    DirectionalStatus status = directionalStatusStack.Peek();
                    currentInfo.EmbeddingLevel = status.EmbeddingLevel;
                    currentInfo.Class = status.DirectionalOverride switch
                    {
                        BidiClass.L => BidiClass.L, // override left
                        BidiClass.R => BidiClass.R, // override right
                        _ => currentInfo.Class
                    }; // X6a

                    break;
                }
                case BidiClass.PDF: // X7.
                {
                    // PDFs inside an overflowed isolate are ignored completely.
                    if (overflowIsolateCount > 0)
                    {
                        continue; // isolate overflow has overrun this PDF.
                    }

                    if (overflowEmbeddingCount > 0)
                    {
                        overflowEmbeddingCount--;
                        continue;
                    }

                    // A PDF never closes an isolate and never pops the base entry.
                    if (directionalStatusStack.Peek().DirectionalIsolate || directionalStatusStack.Count < 2)
                    {
                        continue;
                    }

                    directionalStatusStack.Pop();

                    break;
                }
                case BidiClass.BN: // Removed by X9, so the explicit state is kept.
                    break;
                // Paragraph separators clear the whole explicit state. Every
                // embedding, override and isolate ends here.
                case BidiClass.B: // X8 Implicit. Doesn't appear to matter for the most part.
                {
                    currentInfo.EmbeddingLevel = baseLevel;
                    overflowEmbeddingCount = 0;
                    overflowIsolateCount = 0;
                    validIsolateCount = 0;
                    while (directionalStatusStack.Count > 1)
                        directionalStatusStack.Pop();

                    break;
                }
                default: // Rule X6.
                {
                    DirectionalStatus status = directionalStatusStack.Peek();
                    currentInfo.EmbeddingLevel = status.EmbeddingLevel;
                    if (status.DirectionalOverride != BidiClass.Unknown)
                    {
                        currentInfo.Class = status.DirectionalOverride;
                    }

                    break;
                }
            }
        }
    }

    /// <summary>
    /// Return non-ignored tokens.
    /// </summary>
    /// <returns>Non ignored tokens.</returns>
    private static int RemoveObsoleteCharacters(
        CharacterInformation[] characters,
        int charactersCount)
    {
        // This is the write cursor for in-place compaction. It is never ahead of i, so no entry is
        // overwritten before it is read.
        int l = 0;
        for (int i = 0; i < charactersCount; i++)
        {
            BidiClass moveClass = characters[i].Class;
            bool toRemove = moveClass is BidiClass.LRE or BidiClass.LRO or BidiClass.RLE or BidiClass.RLO
                                or BidiClass.PDF // (Rule X3-X5, X7)
                            || moveClass
                            == BidiClass.BN; // (Rule X9)
            if (!toRemove)
            {
                characters[l] = characters[i];
                // StringIndex becomes the position in the compacted array. MatchingPdiIndex and
                // MatchingIsolateInitiator still hold pre-compaction indices.
                characters[l].StringIndex = l; // update to new location.
                l++;
            }
        }

        return l;
    }

    /// <summary>
    /// BD13, BD7.
    /// </summary>
    /// <param name="characters">Characters in the text.</param>
    /// <param name="charactersCount"></param>
    /// <param name="baseLevel"></param>
    /// <returns></returns>
    private static List<IsolatingRunSequence> BuildIsolatingRunSequences(
        CharacterInformation[] characters,
        int charactersCount,
        int baseLevel)
    {
        List<IsolatingRunSequence> sequences = new List<IsolatingRunSequence>();
        if (charactersCount == 0)
            return sequences; // no characters to make runs with.

        List<LevelRun> levelRuns = new List<LevelRun>(4);
        LevelRun currentRun = new LevelRun(characters[0].EmbeddingLevel);
        currentRun.CharacterInfos.Add(characters[0]);
        levelRuns.Add(currentRun);

        for (int i = 1; i < charactersCount; i++)
        {
            // Adjacent filtered characters with equal levels form one level run, as in BD7.
            if (currentRun.EmbeddingLevel != characters[i].EmbeddingLevel)
            {
                currentRun = new LevelRun(characters[i].EmbeddingLevel);
                levelRuns.Add(currentRun);
            }

            currentRun.CharacterInfos.Add(characters[i]);
        }

        // merge
        for (int i = 0; i < levelRuns.Count; i++)
        {
            LevelRun currentRun1 = levelRuns[i];
            CharacterInformation firstInRun = currentRun1.CharacterInfos[0];
            // A run starting with a matched PDI continues an earlier sequence. It is added there
            // by the merge loop, not started here.
            if (firstInRun.Class != BidiClass.PDI
                || (firstInRun.Class == BidiClass.PDI && firstInRun.MatchingIsolateInitiator == -1))
            {
                List<CharacterInformation> mergedCharacterInformation =
                    new List<CharacterInformation>(currentRun1.CharacterInfos);

                int searchFrom = i;
                // Custom while loop
                while (true)
                {
                    CharacterInformation last = mergedCharacterInformation[mergedCharacterInformation.Count - 1];
                    // An isolate initiator always has MatchingPdiIndex of 0 or more, so this -1
                    // check only matters for other classes.
                    if (!DirectionIsIsolateInitiator(last.Class) || last.MatchingPdiIndex == -1)
                    {
                        break;
                    }

                    bool merged = false;
                    for (int j = searchFrom + 1; j < levelRuns.Count; j++)
                    {
                        LevelRun mergeTestRun = levelRuns[j];
                        // Both sides compare pre-compaction string indices, so the link survives
                        // the compaction.
                        if (mergeTestRun.CharacterInfos[0].OriginalIndex == last.MatchingPdiIndex)
                        {
                            mergedCharacterInformation.AddRange(mergeTestRun.CharacterInfos);
                            // The search continues after j. Runs between the opener and the merged
                            // run are still visited as starts by the outer loop.
                            searchFrom = j;
                            merged = true;
                            break; // continue with the last character of the merged run
                        }
                    }

                    if (!merged)
                    {
                        break; // no run continues this sequence
                    }
                }

                sequences.Add(
                    new IsolatingRunSequence(mergedCharacterInformation, baseLevel, characters, charactersCount));
            }
        }

        return sequences;
    }

    private static void ResolveWeakTypes(IsolatingRunSequence run)
    {
        IReadOnlyList<CharacterInformation> characters = run.Characters;
        int charactersCount = characters.Count;
        // W1.
        for (int i = 0; i < charactersCount; i++)
        {
            CharacterInformation info = characters[i];
            if (info.Class != BidiClass.NSM)
            {
                continue; // skip
            }

            // An NSM at the start of a sequence takes the sos class. After an isolate initiator or
            // a PDI it becomes ON.
            BidiClass previousClass = i > 0 ? characters[i - 1].Class : run.StartOfSequence;
            if (DirectionIsIsolateInitiator(previousClass) || previousClass == BidiClass.PDI)
            {
                info.Class = BidiClass.ON;
            }
            else
            {
                info.Class = previousClass;
            }
        }

        // W2. // Only check for the first R->AL instance
        for (int i = 0; i < charactersCount; i++)
        {
            CharacterInformation info = characters[i];
            if (info.Class != BidiClass.EN)
            {
                continue;
            }

            // The search goes back to the nearest strong class inside the same sequence only. It
            // does not fall back to sos when no strong class is found.
            for (int j = i - 1; j >= 0; j--)
            {
                CharacterInformation search = characters[j];
                if (!DirectionIsStrong(search.Class))
                {
                    continue;
                }

                if (search.Class == BidiClass.AL)
                {
                    info.Class = BidiClass.AN;
                }

                break;
            }
        }

        // W3.
        for (int i = 0; i < charactersCount; i++)
        {
            CharacterInformation info = characters[i];
            if (info.Class != BidiClass.AL)
            {
                continue;
            }

            // This must run after W2, because W2 still needs AL to tell European numbers apart
            // from Arabic numbers.
            info.Class = BidiClass.R;
        }

        // W4, W5.
        for (int i = 1; i < charactersCount - 1; i++)
        {
            BidiClass currentClass = characters[i].Class;
            BidiClass previousClass = characters[i - 1].Class;
            BidiClass nextClass = characters[i + 1].Class;
            if (currentClass == BidiClass.ES
                && previousClass == BidiClass.EN
                && nextClass == BidiClass.EN)
            {
                characters[i].Class = BidiClass.EN;
            }
            else if (currentClass == BidiClass.CS
                     && (
                         previousClass == BidiClass.EN && nextClass == BidiClass.EN
                         || previousClass == BidiClass.AN && nextClass == BidiClass.AN
                     ))
            {
                characters[i].Class = previousClass;
            }
        }

        // W6.
        for (int i = 0; i < charactersCount; i++)
        {
            if (characters[i].Class != BidiClass.ET)
            {
                continue;
            }

            int start = i;
            int end = start;
            for (; end < charactersCount; end++)
            {
                if (characters[end].Class != BidiClass.ET)
                {
                    break;
                }
            }

            // A run of ETs becomes EN if an EN comes just before or just after it. At the edges of
            // the sequence, sos or eos is used in its place. sos and eos are only L or R, so that
            // fallback never matches.
            BidiClass secondaryDirectionClass = start > 0 ? characters[start - 1].Class : run.StartOfSequence;
            if (secondaryDirectionClass != BidiClass.EN)
            {
                secondaryDirectionClass = end < charactersCount ? characters[end].Class : run.EndOfSequence;
            }

            if (secondaryDirectionClass == BidiClass.EN)
            {
                for (int j = start; j < end; j++)
                {
                    characters[j].Class = BidiClass.EN;
                }
            }

            // end is the first non-ET character, so the loop's i++ also skips that character. It
            // cannot be an ET.
            i = end;
        }

        // W7.
        for (int i = 0; i < charactersCount; i++)
        {
            CharacterInformation info = characters[i];
            BidiClass type = info.Class;
            if (type is BidiClass.ET or BidiClass.ES or BidiClass.CS)
            {
                info.Class = BidiClass.ON;
            }
        }

        // This is W7. An EN whose nearest preceding strong class is L becomes L. Because W3 has
        // already turned AL into R, only L and R stop the search.
        for (int i = 0; i < charactersCount; i++)
        {
            CharacterInformation info = characters[i];
            if (info.Class != BidiClass.EN)
                continue; // no need to process
            
            for (int j = i - 1; j >= -1; j--) // search backwards for the first strong type
            {
                BidiClass searchDir = j >= 0 ? characters[j].Class : run.StartOfSequence;
                if (searchDir == BidiClass.L)
                {
                    info.Class = BidiClass.L;
                    break;
                }
                
                if (DirectionIsStrong(searchDir))
                {
                    break;
                }
            }
        }
    }

    private static void ResolveNeutralTypes(IsolatingRunSequence run)
    {
        IReadOnlyList<CharacterInformation> characters = run.Characters;
        int charactersCount = characters.Count;
        
        // N0-N2.
        ResolvePairedBrackets(run);
        
        for (int i = 0; i < charactersCount; i++)
        {
            CharacterInformation info = characters[i];
            // NI covers B, S, WS, ON and the four isolate codes. These are the classes that N1 and
            // N2 resolve as neutrals.
            if (!DirectionIsNI(info.Class))
            {
                continue; // skip to next char
            }

            int neutralSectionStart = i;
            int j = neutralSectionStart;
            for (; j < charactersCount; j++)
            {
                if (!DirectionIsNI(characters[j].Class))
                {
                    break;
                }
            }
            
            BidiClass previousClass;
            if (neutralSectionStart == 0)
            {
                previousClass = run.StartOfSequence;
            }
            else
            {
                previousClass = characters[neutralSectionStart - 1].Class;

                // Numbers count as R when neutrals are resolved, as N1 says.
                if (previousClass == BidiClass.EN || previousClass == BidiClass.AN)
                {
                    previousClass = BidiClass.R;
                }
            }

            BidiClass nextClass;
            if (j == charactersCount)
            {
                nextClass = run.EndOfSequence;
            }
            else
            {
                nextClass = characters[j].Class;

                if (nextClass == BidiClass.EN || nextClass == BidiClass.AN)
                {
                    nextClass = BidiClass.R;
                }
            }

            // When the two sides agree, the neutrals take that class (N1). Otherwise they take the
            // embedding direction of the first neutral (N2).
            BidiClass overrideTo = previousClass == nextClass 
                ? previousClass 
                : (info.EmbeddingLevel & 1) == 0 ? BidiClass.L : BidiClass.R;

            for (int k = neutralSectionStart; k < j; k++)
            {
                characters[k].Class = overrideTo;
            }

            // j is a non-neutral or the end, so skipping it with the loop's i++ loses nothing.
            i = j;
        }
    }

    private static void ResolveImplicitLevels(IsolatingRunSequence run)
    {
        IReadOnlyList<CharacterInformation> characters = run.Characters;
        int charactersCount = characters.Count;
        for (int i = 0; i < charactersCount; i++)
        {
            CharacterInformation info = characters[i];
            if ((info.EmbeddingLevel & 1) == 0) // Even embedding level.
            {
                if (info.Class == BidiClass.R)
                {
                    info.EmbeddingLevel++;
                }
                else
                {
                    BidiClass type = info.Class;
                    if (type is BidiClass.EN or BidiClass.AN)
                        info.EmbeddingLevel += 2;
                }
            }
            else // Odd embedding level.
            {
                switch (info.Class)
                {
                    case BidiClass.L:
                    case BidiClass.EN:
                    case BidiClass.AN:
                        info.EmbeddingLevel++;
                        break;
                }
            }
        }
    }

    private static void ResolvePairedBrackets(IsolatingRunSequence run)
    {
        // Do nothing
    }

    private static void ResetEmbeddingLevels(CharacterInformation[] characters, int charactersCount, int baseLevel)
    {
        // Introduced in rewrite
        for (int i = 0; i < charactersCount; i++)
        {
            CharacterInformation info = characters[i];
            // The original class is looked up again from the table. Overrides and resolution may
            // have changed Class, but L1 works on the original types.
            BidiClass charType = (BidiClass)BidiTypes.Char[info.Character];
            if (charType is BidiClass.B or BidiClass.S)
            {
                info.EmbeddingLevel = baseLevel;
                // L1.2: On each line, reset the embedding level of the following characters to the paragraph
                // embedding level:
                for (int j = i - 1; j >= 0; j--)
                {
                    info = characters[j];
                    charType = (BidiClass)BidiTypes.Char[info.Character];
                    if (charType is BidiClass.WS or BidiClass.FSI or BidiClass.LRI or BidiClass.RLI or BidiClass.PDI)
                        info.EmbeddingLevel = baseLevel;
                    else
                        break;
                }
            }
        }

        // Trailing whitespace and isolate codes at the end of the line go back to the base level,
        // until the first other character is found.
        for (int i = charactersCount - 1; i >= 0; i--)
        {
            CharacterInformation info = characters[i];
            BidiClass charType = (BidiClass)BidiTypes.Char[info.Character];
            if (charType is not (BidiClass.WS or BidiClass.FSI
                or BidiClass.LRI or BidiClass.RLI or BidiClass.PDI))
            {
                break;
            }
            
            info.EmbeddingLevel = baseLevel;
        }
    }

    private static void ReorderResolvedLevels(CharacterInformation[] characters, int charactersCount)
    {
        //
        // Warning:
        //   This is the "Highest Level" as per standard. I only keep the first 128 bits or so,
        //   so the value cannot be gotten by standard means. It's unlikely that we'll actually hit that tho, given
        //   the nesting embedding count required.
        //
        
        // Technically it is valid to assign minEmbeddingLevel to maxEmbeddingLevel, but I don't trust the ECMA
        //  C# compiler to do it failsafe where joit-cs works.
        int minEmbeddingLevel = MaxDepth + 2; // 'unreachable' number as per rule L2
        
        // This obviously only works for left-to-right.
        // For right-to-left each char may still be placed below 125 + 2.
        // Observe also the collapsing calls, following up on the state changes of the aforementioned situation.
        int maxEmbeddingLevel = 0;
        for (int i = 0; i < charactersCount; i++)
        {
            CharacterInformation info = characters[i];
            int level = info.EmbeddingLevel; // local copy
            if ((level & 1) != 0) // if odd/contains right-to-left directions
            {
                // keep lowest
                // Technically we can inline this because I came to know the values might propagate
                if (minEmbeddingLevel > level)
                    minEmbeddingLevel = level;
            }

            if (maxEmbeddingLevel < level)
                maxEmbeddingLevel = level;
        }

        // Each pass reverses every maximal run at or above the current level, from the highest
        // level down to the lowest odd one (L2). Example: for levels 0 1 1 2, level 2 reverses one
        // character and level 1 reverses the last three.
        for (int level = maxEmbeddingLevel; level >= minEmbeddingLevel; level--)
        {
            for (int i = 0; i < charactersCount; i++)
            {
                CharacterInformation info = characters[i];
                if (info.EmbeddingLevel < level)
                    continue; // repeat rule.

                int start = i;
                int end = start + 1;

                // The run is bounded by the pass level, so every character at or above it is
                // reversed together.
                int nextTestLevel = level;
                i ++; // this way we don't have to increment it in for loop
                for (; i < charactersCount; i++)
                {
                    CharacterInformation testInfo = characters[i];
                    if (testInfo.EmbeddingLevel < nextTestLevel)
                    {
                        // The lower character is scanned again by the outer loop's i++. It fails
                        // the level check and is skipped.
                        i --; // cancel and rerun matched element.
                        break;
                    }

                    end++;
                }

                if (start == end)
                    continue;

                // L2.
                Array.Reverse(characters, start, end - start);
            }
        }
    }

    /// <summary>
    /// The bidi class of a character.
    /// </summary>
    internal enum BidiClass : byte
    {
        L, // Left-to-Right
        LRE, // Left-to-Right Embedding
        LRO, // Left-to-Right Override
        R, // Right-to-Left
        AL, // Right-to-Left Arabic
        RLE, // Right-to-Left Embedding
        RLO, // Right-to-Left Override
        PDF, // Pop Directional Format
        EN, // European Number
        ES, // European Number Separator
        ET, // European Number Terminator
        AN, // Arabic Number
        CS, // Common Number Separator
        NSM, // Non-Spacing Mark
        BN, // Boundary Neutral
        B, // Paragraph Separator
        S, // Segment Separator
        WS, // Whitespace
        ON, // Other Neutrals

        /// <summary>
        /// Explicitly defined unicode escape codes.
        /// </summary>
        LRI, // Left-To-Right Isolate, explicit formatting
        RLI, // Right-To-Left Isolate, explicit formatting
        FSI, // First-Strong Isolate, explicit formatting
        PDI, // Pop Directional Isolate, explicit formatting

        /// <summary>
        /// Unknown
        /// </summary>
        Unknown,
    }
    
    /// <summary>
    /// Level run.
    /// </summary>
    private sealed record LevelRun
    {
        /// <summary>
        /// Level run constructor.
        /// </summary>
        /// <param name="_embeddingLevel">Starting embedding level.</param>
        internal LevelRun(int _embeddingLevel)
        {
            EmbeddingLevel = _embeddingLevel;
        }

        /// <summary>
        /// The embedding level of the references.
        /// </summary>
        public int EmbeddingLevel { get; }

        /// <summary>
        /// The character infos of the level run.
        /// </summary>
        public List<CharacterInformation> CharacterInfos { get; } = new List<CharacterInformation>();
    }

    /// <summary>
    /// Isolating run sequence.
    /// </summary>
    private sealed class IsolatingRunSequence
    {
        public IReadOnlyList<CharacterInformation> Characters { get; }

        /// <summary>
        /// Previous bidi class.
        ///   L - Left to right
        ///   R - Right to left
        /// </summary>
        public BidiClass StartOfSequence { get; }

        /// <summary>
        /// Next bidi class.
        /// </summary>
        public BidiClass EndOfSequence { get; }
        
        /// <summary>
        /// Isolating run sequence contructor.
        /// </summary>
        /// <param name="sequence">Character information.</param>
        /// <param name="baseLevel">Base embedding level of each information.</param>
        /// <param name="characters">Full span environment.</param>
        /// <param name="charactersCount">Environment count.</param>
        /// <exception cref="ArgumentNullException">Throws when <paramref name="sequence"/> is null.</exception>
        public IsolatingRunSequence(IReadOnlyList<CharacterInformation> sequence, int baseLevel, CharacterInformation[] characters,
            int charactersCount)
        {
            Characters = sequence ?? throw new ArgumentNullException(nameof(sequence));
            
            CharacterInformation start = sequence[0];
            // sos uses the higher of the sequence's level and the level before it, as X10
            // requires. Example: levels 1 and 2 give 2, which maps to L.
            int precedingEmbeddingLevel = start.StringIndex == 0 ? baseLevel : characters[start.StringIndex - 1].EmbeddingLevel;
            int floor = start.EmbeddingLevel > precedingEmbeddingLevel ? start.EmbeddingLevel : precedingEmbeddingLevel;
            StartOfSequence = (floor & 1) == 0 ? BidiClass.L : BidiClass.R;

            CharacterInformation end = sequence[^1];
            int followingEmbeddingLevel =
                end.StringIndex == charactersCount - 1 || DirectionIsIsolateInitiator(end.Class)
                    ? baseLevel
                    : characters[end.StringIndex + 1].EmbeddingLevel;
            floor = end.EmbeddingLevel > followingEmbeddingLevel ? end.EmbeddingLevel : followingEmbeddingLevel;
            EndOfSequence = (floor & 1) == 0 ? BidiClass.L : BidiClass.R;
        }
    }

    /// <summary>
    /// BidiText run sequence.
    /// </summary>
    public sealed class TextRun
    {
        public int StartIndex { get; }
        public int EndIndex { get; }
        public int Direction { get; }

        public TextRun(int startIndex, int endIndex, int direction)
        {
            // The order is normalised, so a run always has StartIndex no greater than EndIndex,
            // whichever way it was built.
            StartIndex = Math.Min(startIndex, endIndex);
            EndIndex = Math.Max(startIndex, endIndex);
            Direction = direction;
        }

        public static readonly TextRun Empty = new TextRun(0, 0, 0);
        public static readonly IReadOnlyList<TextRun> EmptyRuns = new []
        {
            Empty
        };
    }

    /// <summary>
    /// Character information.
    /// </summary>
    [DebuggerDisplay("{Character} {Class} {StringIndex} ({EmbeddingLevel})")]
    private sealed record CharacterInformation
    {
        /// <summary>
        /// Embedding level.
        /// </summary>
        public int EmbeddingLevel;

        /// <summary>
        /// The 2byte character itself.
        /// </summary>
        public char Character;

        /// <summary>
        /// Bidi class.
        /// </summary>
        public BidiClass Class;

        /// <summary>
        /// Index in the resulting array.
        /// </summary>
        public int StringIndex;

        /// <summary>
        /// This is the position in the input text. It stays fixed through filtering and reordering,
        /// and text runs are built from it.
        /// </summary>
        public int OriginalIndex;

        public int MatchingPdiIndex;
        public int MatchingIsolateInitiator;
    }

    /// <summary>
    /// Directional status of a character.
    /// </summary>
    private sealed record DirectionalStatus
    {
        /// <summary>
        /// Embedding level of this character.
        /// </summary>
        public int EmbeddingLevel { get; init; }

        /// <summary>
        /// Whether this status represents an isolating run.
        /// </summary>
        public bool DirectionalIsolate { get; init; }

        /// <summary>
        /// The directional override status, Unknown if not exist.
        /// </summary>
        public BidiClass DirectionalOverride { get; init; }
    }

    /// <summary>
    /// Whether or not a character is strong (e.g. Alphabetical).
    /// </summary>
    /// <param name="bidiClass">Info.</param>
    /// <returns>Value that indicates whether or not the embedded character was is strong.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool DirectionIsStrong(BidiClass bidiClass)
    {
        return bidiClass == BidiClass.L || (bidiClass is BidiClass.R or BidiClass.AL);
    }

    /// <summary>
    /// Whether or not a character is right-to-left.
    /// </summary>
    /// <param name="bidiClass">Info.</param>
    /// <returns>Value that indicates whether or not the embedded character was of r-t-l class.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool DirectionIsR(BidiClass bidiClass)
    {
        return bidiClass is BidiClass.R or BidiClass.AL;
    }

    /// <summary>
    /// Whether or not a character is an isolate initiator.
    /// </summary>
    /// <param name="bidiClass">Info.</param>
    /// <returns>Value that indicates whether or not the embedded character was of isolate initiator class.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool DirectionIsIsolateInitiator(BidiClass bidiClass)
    {
        // This relies on the enum order LRI, RLI, FSI. Moving these members would break the test.
        return (bidiClass is >= BidiClass.LRI and <= BidiClass.FSI);
    }

    /// <summary>
    /// Whether or not a character is undetermined.
    /// Neutral or Isolate.
    /// </summary>
    /// <param name="bidiClass">Info.</param>
    /// <returns>Value that indicates whether or not the embedded character was undetermined</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool DirectionIsNI(BidiClass bidiClass)
    {
        // This relies on the enum ranges B through ON and LRI through PDI being contiguous.
        return bidiClass switch
        {
            >= BidiClass.B and <= BidiClass.ON => true,
            >= BidiClass.LRI and <= BidiClass.PDI => true,
            _ => false
        };
    }
}
