#!/usr/bin/env python3
"""Writes src/PPIData.bin, the step data of the scan converter's lookup table, to fit the
header in src/LookUpTable.cs. Run from the project root: python3 tools/make_ppidata.py"""
import math, re, struct

source = open("src/LookUpTable.cs").read()
header = [tuple(map(int, row)) for row in re.findall(r"\{(\d+),(\d+),(\d+),(\d+),(\d+)\}", source)]
assert len(header) == 512, "LookUpTable.Header must have 512 rows"

# Each quadrant pixel (x, y) belongs to the nearest of 2048 spokes a turn; the diagonal to 256.
reach = max(count for _, _, _, count, _ in header)
spokes = [[] for _ in header]
for x in range(reach):
    for y in range(reach):
        k = math.floor(math.atan2(x, y) * 1022 / math.pi + 0.5 + 1e-9)
        spokes[min(k, 511)].append((x * x + y * y, x, y))

data = bytearray()
for (x0, y0, r0, count, offset), pixels in zip(header, spokes):
    pixels = sorted(pixels)[:count]
    assert offset == len(data) and len(pixels) == count, "row offsets and counts must run on"
    assert pixels[0][1:] == (x0, y0) and math.isqrt(pixels[0][0]) == r0, "first pixel must be the row's"
    for (d0, xa, ya), (d1, xb, yb) in zip(pixels, pixels[1:]):
        data += struct.pack("3b", xb - xa, yb - ya, math.isqrt(d1) - math.isqrt(d0))
    data += bytes(3)

open("src/PPIData.bin", "wb").write(data)
print(len(data), "bytes written to src/PPIData.bin")
