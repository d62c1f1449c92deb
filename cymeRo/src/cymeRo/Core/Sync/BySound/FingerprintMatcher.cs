using System;
using System.Collections.Generic;
using System.Linq;

namespace cymeRo.Core.Sync.BySound
{
    /// <summary>
    /// Поиск совпадающих фрагментов в аудиофингерпринтах.
    /// </summary>
    internal static class FingerprintMatcher
    {
        /// <summary>
        /// Найти совпадения в коллекции фингерпринтов.
        /// </summary>
        /// <param name="prints">Фингерпринты.</param>
        /// <param name="fingerprintMatchParams">Параметры сопоставления.</param>
        /// <returns>Найденные совпадения.</returns>
        public static Match[] FindMatches(AudioFingerprint[] prints, FingerprintMatchParams fingerprintMatchParams)
        {
            // Подготовить кеш каждого фингерпринта.
            foreach (var fp in prints) fp.Cache();

            // Глобальный список совпадений
            var matches = new List<Match>();

            // Each hash is examined independently, so a pair of positions sharing several hashes
            // can be reported once per hash; Distinct at the end removes only exact duplicates.
            foreach (var kvp in GroupedByHash(prints))
            {
            // Хешкод должен встречаться более чем в одной дорожке, чтобы мы попробовали найти совпадения.
                if (kvp.Value.Select(p => p.trackIndex).Distinct().Count() > 1)
                {
                    // Поиск совпадений для выбранного хешкода
                    matches.AddRange(FindMatchesForHashCode(prints, kvp.Key, kvp.Value, fingerprintMatchParams));
                }
            }

            // Вернуть найденные совпадения
            return matches.Distinct().ToArray();
        }

        /// <summary>
        /// Сгруппировать вхождения ключевых точек всех фингерпринтов по хеш-коду.
        /// </summary>
        /// <param name="prints">All the prints.</param>
        /// <returns>Словарь, где ключ - хеш-код, а значение - список его вхождений.</returns>
        private static Dictionary<uint, List<Occurrence>> GroupedByHash(AudioFingerprint[] prints)
        {
            // Создать словарь с хешкодами как ключами, и списком вхождений ключевых точек как значениями.
            var hashtable = new Dictionary<uint, List<Occurrence>>();

            // Перебрать все фингерпринты
            for (var i = 0; i < prints.Length; i++)
            {
                // Перебрать ключевые точки в каждом фингерпринте
                foreach (var item in prints[i])
                {
                    // Выяснить, есть ли список для этого хеша в словаре.
                    // Если нет, то будет создан новый список и добавлен
                    if (!hashtable.TryGetValue(item.hashCode, out var k))
                    {
                        k = new List<Occurrence>();
                        hashtable.Add(item.hashCode, k);
                    }

                    // Добавить ключевую точку вхождения в список
                    k.Add(new Occurrence(i, item.position));
                }
            }

            return hashtable;
        }

        /// <summary>
        /// Compares every pair of occurrences of one hash from different tracks and extends the
        /// comparison forward from both positions while the neighbourhoods stay similar.
        /// </summary>
        private static List<Match> FindMatchesForHashCode(
            AudioFingerprint[] prints,
            uint hashCode,
            List<Occurrence> occurrences,
            FingerprintMatchParams fingerprintMatchParams)
        {
            var matches = new List<Match>();
            // Для каждого вхождения попробовать найти совпадение
            for (var i = 0; i < occurrences.Count - 1; i++)
            {
                var occurrence1 = occurrences[i];
                for (var j = i + 1; j < occurrences.Count; j++)
                {
                    var occurrence2 = occurrences[j];
                    // попытаться искать совпадение только если они не из одного файла
                    if (occurrence1.trackIndex == occurrence2.trackIndex) continue;

                    // Какой фингерпринт ассигновал нам следующие ключевые точки
                    var fp = prints[occurrence1.trackIndex];
                    // gq is the fingerprint of the second occurrence; it may be the same object as
                    // fp only if the tracks differ, which the check above guarantees.
                    var gq = prints[occurrence2.trackIndex];
                    var index1 = occurrence1.position;
                    var index2 = occurrence2.position;

                    // sharedSet and totalSet accumulate over all visited positions, so similarity
                    // is a Jaccard-style ratio over the whole walked span, not the current block
                    // alone.
                    var totalSet = 0;
                    var sharedSet = 0;
                    var matchCount = 0;
                    int shiftDistance;
                #region Поиск соседних с ключевыми точками позиций
                    var found = false;
                    do
                    {
                        // открыть первую позицию, в которой совпадали хешкоды
                        var occ1 = GetOccurrencesAtPosition(fp, index1);
                        // Выяснить, где находится та же точка
                        var occ2 = GetOccurrencesAtPosition(gq, index2);

                        // Соседние наборы ключей-точек
                        var hashFeatures1 = occ1.hashes;
                        var hashFeatures2 = occ2.hashes;

                        // Выяснить количество совпадений ключевых точек для блоков
                        var sharedMatches = 0;
                        // This merge walk assumes both hash lists are sorted ascending; with
                        // unsorted lists shared hashes would be missed.
                        for (int a = 0, b = 0; a < hashFeatures1.Count && b < hashFeatures2.Count;)
                        {
                            if (hashFeatures1[a] < hashFeatures2[b])
                            {
                                a++;
                            }
                            else if (hashFeatures2[b] < hashFeatures1[a])
                            {
                                b++;
                            }
                            else
                            {
                                // Equal hashes advance both cursors, so a duplicated hash counts
                                // once per matched pair.
                                ++sharedMatches;
                                ++a;
                                ++b;
                            }
                        }
                        // Число совпадений, общее для 1 и 2 фингерпринтов
                        sharedSet += sharedMatches;
                        // Число хешей, что обнаружено в соответствующих точках в оба фингерпринта
                        totalSet += occ1.hashes.Count + occ2.hashes.Count - sharedMatches;

                        // Найти ближайшие ключевые точки
                        var position1 = fp.FindKeyPointByIndex(index1);
                        // A negative result means no next key point, so the difference becomes
                        // zero and the loop ends after this step.
                        if (position1 < 0) position1 = index1;
                        var diff1 = position1 - index1;

                        var position2 = gq.FindKeyPointByIndex(index2);
                        if (position2 < 0) position2 = index2;
                        var diff2 = position2 - index2;

                        // Сдвинуть оба окна на одинаковое расстояние
                        shiftDistance = Math.Min(diff1, diff2);
                        index1 += shiftDistance;
                        index2 += shiftDistance;

                        matchCount += shiftDistance;

                        // totalSet is positive only when at least one side has hashes here; if
                        // both lists are empty the ratio is NaN, which fails both comparisons
                        // below.
                        var similarity = (double) sharedSet / totalSet;

                        // прекратить сравнение, если набрано достаточно блоков или схожесть упала ниже порога
                        if (matchCount >= fingerprintMatchParams.ContinueMatchWhileBlockThresholdIsLessThan ||
                            similarity < fingerprintMatchParams.ContinueMatchWhileSimilarityPerBlockCountThreshold(matchCount))
                        {
                            // Reaching the block limit ends the walk before the match test, so a
                            // pair that only qualifies at that limit is not reported.
                            break;
                        }

                        // we've got a match!
                        if (matchCount > fingerprintMatchParams.MatchingBlockCountThreshold &&
                            similarity > fingerprintMatchParams.MatchingSimilarityPerBlockCountThreshold(matchCount))
                        {
                            found = true;
                            break;
                        }
                    } while (shiftDistance != 0);

                    if (found)
                    {
                        // The reported times are the starting positions of the pair, not where the
                        // walk stopped.
                        Match m = new Match(
                            occurrence1.trackIndex,
                            fingerprintMatchParams.SamplePositionToTime(occurrence1.position),
                            occurrence2.trackIndex,
                            fingerprintMatchParams.SamplePositionToTime(occurrence2.position),
                            (float) sharedSet / totalSet, 1);
                        matches.Add(m);
                    }
                }
                #endregion
            }

            return matches;
        }

        /// <summary>
        /// Получить закешированный ключ точек на позиции.
        /// </summary>
        /// <param name="fp">Фингерпринт.</param>
        /// <param name="position">Позиция.</param>
        /// <returns>Закешированный ключ точки.</returns>
        private static CachedKeypoint GetOccurrencesAtPosition(AudioFingerprint fp, int position)
        {
            List<uint> occ;
            // A position with no stored hashes yields an empty list so the merge simply finds no
            // shared hashes.
            if (!fp.GetHashesAtPosition(position, out occ)) occ = new List<uint>();
            return new CachedKeypoint(position, occ);
        }

        /// <summary>
        /// Вхождение хеш-кода в фингерпринт.
        /// </summary>
        private struct Occurrence
        {
            public readonly int trackIndex;
            public readonly int position;

            public Occurrence(int trackIndex, int position)
            {
                this.trackIndex = trackIndex;
                this.position = position;
            }
        }

        private struct CachedKeypoint
        {
            public readonly int position;
            public readonly List<uint> hashes;

            public CachedKeypoint(int position, List<uint> hashes)
            {
                this.position = position;
                this.hashes = hashes;
            }
        }

        public struct Match : IEquatable<Match>
        {
            public readonly int track1, track2;
            public readonly TimeSpan position1, position2;
            public readonly float similarity;
            public readonly int count;

            public Match(int track1, TimeSpan position1, int track2, TimeSpan position2, float similarity, int count = 1)
            {
                // Ordering by track index makes a pair found as (A,B) equal to the same pair found
                // as (B,A), which lets Distinct merge them.
                if (track1 < track2)
                {
                    this.track1 = track1;
                    this.position1 = position1;
                    this.track2 = track2;
                    this.position2 = position2;
                }
                else
                {
                    this.track1 = track2;
                    this.position1 = position2;
                    this.track2 = track1;
                    this.position2 = position1;
                }
                this.similarity = similarity;
                this.count = count;
            }

            /// <summary>
            /// Получить смещение двух дорожек в фингерпринте.
            /// </summary>
            /// <returns>Смещение.</returns>
            public TimeSpan GetTrackOffset()
            {
                // Positive when the higher-indexed track contains the fragment later.
                return position2 - position1;
            }

            /// <summary>
            /// Similarity is compared exactly, so equal pairs with differently computed
            /// similarities stay distinct; GetHashCode is not overridden, so Distinct falls back to
            /// the default struct hash.
            /// </summary>
            public bool Equals(Match other)
            {
                return track1 == other.track1
                    && track2 == other.track2
                    && position1 == other.position1
                    && position2 == other.position2
                    && similarity == other.similarity
                    && count == other.count;
            }
        }
    }
}
