#!/usr/bin/env python3
"""Builds the Core's embedded word lists and character n-gram tables from Debian's
dictionaries (wamerican, hunspell-he). Run by the Core build when the files are missing:
    make_model.py OUT_DIR [american-english] [he_IL.dic]
"""
import math, os, random, re, sys
from collections import Counter

out = sys.argv[1]
os.makedirs(out, exist_ok=True)
en_path = sys.argv[2] if len(sys.argv) > 2 else "/usr/share/dict/american-english"
he_path = sys.argv[3] if len(sys.argv) > 3 else "/usr/share/hunspell/he_IL.dic"

def read_words(path, pattern, skip_first=False):
    with open(path, encoding="utf-8") as f:
        lines = f.read().splitlines()[1 if skip_first else 0:]
    seen, words = set(), []
    for line in lines:
        w = line.split("/")[0].strip()
        if re.fullmatch(pattern, w) and w not in seen:
            seen.add(w); words.append(w)
    return words

def log_table(counts, context_len):
    contexts = Counter()
    for g, n in counts.items(): contexts[g[:context_len]] += n
    return {g: math.log(n / contexts[g[:context_len]]) for g, n in counts.items()}

def score_log(w, tri, bi, floor3, floor2, lam):
    # Same formula as NgramModel.ScoreLog.
    p = "#" + w + "#"
    s = [math.log(lam * math.exp(tri.get(p[i:i + 3], floor3)) + (1 - lam) * math.exp(bi.get(p[i + 1:i + 3], floor2)))
         for i in range(len(p) - 2)]
    return sum(s) / len(s)

def build(lang, words):
    tri_c, bi_c = Counter(), Counter()
    for w in words:
        p = "#" + w + "#"
        tri_c.update(p[i:i + 3] for i in range(len(p) - 2))
        bi_c.update(p[i:i + 2] for i in range(len(p) - 1))
    tri, bi = log_table(tri_c, 2), log_table(bi_c, 1)
    # Unseen grams score a step below the rarest seen one.
    floor3, floor2, lam = min(tri.values()) - 1, min(bi.values()) - 1, 0.7
    # low/high: the median score of the same words with their letters shuffled (what
    # gibberish looks like) and the median score of the real words.
    rnd = random.Random(1)
    sample = rnd.sample(words, min(20000, len(words)))
    real = sorted(score_log(w, tri, bi, floor3, floor2, lam) for w in sample)
    shuffled = sorted(score_log("".join(rnd.sample(w, len(w))), tri, bi, floor3, floor2, lam) for w in sample)
    low, high = shuffled[len(shuffled) // 2], real[len(real) // 2]
    for name, table, extra in (("tri", tri, f" low={low:.4f} high={high:.4f} lambda={lam}"), ("bi", bi, "")):
        with open(f"{out}/{lang}.{name}.txt", "w", encoding="utf-8") as f:
            f.write(f"# floor={floor3 if name == 'tri' else floor2:.4f}{extra}\n")
            f.writelines(f"{g}\t{v:.4f}\n" for g, v in sorted(table.items()))
    # Written last: the build checks for he.words.txt to know that every file is there.
    with open(f"{out}/{lang}.words.txt", "w", encoding="utf-8") as f:
        f.write("\n".join(words) + "\n")

build("en", read_words(en_path, r"[a-z]+"))
build("he", read_words(he_path, r"[\u05D0-\u05EA]+", skip_first=True))
