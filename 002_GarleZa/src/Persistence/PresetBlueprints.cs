/*
 * Holds a fixed, in-memory catalogue of example designs and turns any one of them back into a
 * blueprint on request. Each entry keeps only text: a marked name, a marked description and an
 * encoded share code. An entry may also carry an optional factory that builds a flight program
 * from a blueprint. Nothing is decoded up front; TryDecode runs the decoder each time it is called
 * and turns every failure into null. A caller that wants a preset's program must decode first and
 * pass the resulting blueprint to the factory, skipping that step when decoding yields null.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;

namespace GarleZa.Persistence;

/// <summary>
/// Example designs shipped with the game. Each preset is stored as a share code with a
/// localisable name and description, and may carry a flight program
/// (<see cref="FlightProgram"/> factory) that is attached when the preset is loaded.
/// </summary>
public static class PresetBlueprints
{
    /// <summary>
    /// Positional record, so the four values are set once at construction. Two presets compare
    /// equal only when all four values match, with the factory compared by delegate equality.
    /// Program defaults to null, which means the preset has no flight program. Program is a
    /// function of a GridBlueprint rather than a ready program, so the factory can be called with
    /// each blueprint a caller decodes. ShareCode is stored as the raw string and is only
    /// interpreted inside TryDecode.
    /// </summary>
    public sealed record Preset(string Name, string Description, string ShareCode, Func<GridBlueprint, FlightProgram>? Program = null);

    /// <summary>
    /// Twelve entries, in the order declared here, so inserting or moving one changes the index of
    /// every later entry. Only the Spider Walker entry supplies a program factory, which wraps
    /// PresetPrograms.SpiderWalker; every other entry passes null explicitly, which is the same as
    /// leaving the default. Name and description strings go through Loc.Mark before being stored,
    /// so each record holds that call's return value. The field is static and readonly, so its
    /// initialiser runs once and all readers share the same Preset instances. It is typed as
    /// IReadOnlyList, so entries cannot be replaced through it.
    /// </summary>
    public static readonly IReadOnlyList<Preset> Catalog =
    [
        new(Loc.Mark("Simple"), Loc.Mark("Tiny single-stage pad rocket, good for first flights"),
            "SG1:H4sIAAAAAAAAE3XR226DMAwG4FeZfB0QUMoQj7FJu5kmZIFHopIEJWFsqvruy7pD8Urv4tj65Pw5gu8kaXwi55U10BR7AQY1QQOPSk8j3T3Y7kABBEzogofm+Qiqj+0pj3cdBhztEMvOao2mb9/IB4ydd2iSUsBHJOOYowWaXMCi+iDjKa0ESFKDDOfiJH7RgqGvM41tQHNgYJJX29IuLS7SjklkBmWolbj8s4ob1koqmRRjwE7OgX6c/Ozk2R+TpeWFydYr7Rnk6YsK1rGFsu11mFMxRxIGLxWNPYNupM2ge562Mt/CKmatnLOO4nRwM63eWN/4wHqbTOqrr7syXk6fpme1+Y8CAAA=",
            null),
        new(Loc.Mark("Two Stages"), Loc.Mark("Two-stage rocket with fins, RCS, and landing legs"),
            "SG1:H4sIAAAAAAAAE43T3W6CMBgG4FsxPUZDf2Qbt+Gyk2VpGvikjVBIW2WL8d5XHc52s4Yzys+Tl7f9jshWEjrxBsaqXqOSrDOkRQeoRBvVDS0sXsd+sXGiAYsyNAjjLCrfj0jV/pUB+3uVcKLtG7+s+q4TuuYHsE74J5+oXLIMfaGSEv+egRGVOEOjqp30V6siQxJUI91lccquKonU7R5a7oTeReISF/cluiI3iUYS6EZp4FKMfyxG7luBxCLJgm9CuN5ETn5fycNE61QifoisRE8k7Ok5ss6JKrl3MDn44rBbqHzFEqFeIkiCcFYqaOt4DxORIgnnM3qic4rC8Slo/cFSuuEtND/WVBNL/R4LKPqYWha/VqeM6Q34z5zZwxy7iGxTWU44DSOSIsUEW4mf0swU7+zMixeOUj5jloIS06NE8JyppIlJiql4P7ZKcyN2cD1umEwWTc1A0D9hjyx2kxLV/ZM/Tt/4ONH0FQUAAA==",
            null),
        new(Loc.Mark("Plane"), Loc.Mark("Propeller aircraft with wings, tail, and landing gear"),
            "SG1:H4sIAAAAAAAAE5XT326DIBQG8FdZzrVrBK1/eJDdLItBe6IkKAbYuq7pu49NZ3EZs70yQvLzOx94BtN02PMn1EaoARjdRzDwHoHBKPmADwlEMHJtDbDnM4jD10a+d4sNt1yq1r1b/WqMW3kH9khoBCf3dMxRHGwHjOyyCDoUbWeBxTt6iRYmXzE1txb1qTJS9JOWblipZ5WbkdIbIhXrSMbyWkjxgXq2aLxE0spy+90Z8WB6hd1XrnAZr+BRqxGlRF3RKplsr7m/aDetn9mn09Do+SRmHlIEBi/DR1reoWQr5dghykqrt6W/2SJxCCs8LP8fy++xirUlhvbndswnmoRq98hkVfv2jUs8hgYqI3Ecdsg9DtnMQ29ykt83tcaqURpnbPunfLl8AskG3ZpXBAAA",
            null),
        new(Loc.Mark("Jet"), Loc.Mark("Jet aircraft with a Harrier engine, swept wings, and landing gear"),
            "SG1:H4sIAAAAAAAC/53RWW7DIBAA0LvMN7VY7MjiCD1Af6rKQnhqaGywMK0TRbl7SeJ4UVV1+YIZ0BtmOMGgDXbqCcNgvQPJCwJOdQgSHjECgV6FOIB8PoGtU7KnKadVVK1vUqh91ylXV9rrfW8v9w8gH0oCx7RwAqOtowHJsh0Bg7YxEaTI0kHwUcVrRZa8gGPanMm9CNsUeX3HtorK7See53/yF5Zv2DeM1WhdM6mCX1U2ozQrF7T4FhUbFF1jHVZGhWAxTHRO//ngfGOPBtMggv+YYS5ucLmC+QKnYLGKHyxGf28x+mWSUdn2Psnb/+xmiK8nKS6tr7t9OX8CibOAMoYCAAA=",
            null),
        new(Loc.Mark("Rover"), Loc.Mark("Solar-powered rover with RCS and a jointed robotic arm"),
            "SG1:H4sIAAAAAAAAE7WWy26DMBBF9/kKxDpB2DxC+hlddFNVyCFuICU4sp2kVZR/r6ES1DAxD4UNki9I99h3ZsxtYVm2SFJ6JG+Ui4wV9ouFg2UpF+RI1cp+ZRfK7Uo6ES6F0t7VwrJu1VPJ2a787uRWH1VKQiTJ2b6SOdvSOGGcNq+/1YuVXy9/1LJZXbOdTJWCnLDWUprtU6lE1/Er7b4EETCIIPlZiJY7wpq927H3HDza3gPtrymleczrY/wHgTSIVfcQXCeCKCIThT+OYj0HQzA0CL8nhilVsAbNeSJiP/Z1+42+efSUzUfD/VfIm4NgAxIIlhMen0hB8xZFpEFggAFshiYaziSRf+Oj2cEx41z1fYmkkqcmYITGEQdPBPaMYPBI2XOy3VIOBaqRIQhtfJ4ILukDywoZc3ph+Vm25ytyNZIQAPEhEPOAhYc80Nj6OWyGuuPRCWG4dHqRENRqYNVMYIJHgCkvPa314LRqcZeJhBUFTcoX2HhNwSGa6PAMteTBrfV5VveUJMWX8X+h21dTbgoPvrGhH4aw5wQe2GM4n8BINfj2bA3uwbk8oEJGqnAiVbeWH52V0R4egYC93kkzTh4P7vJepOdMHvX8WNx/AfwfOLXCCwAA",
            null),
        new(Loc.Mark("Big Rocket"), Loc.Mark("Heavy multi-stage lifter with 2.4 m fairings"),
            "SG1:H4sIAAAAAAAAE5XW0XKjIBQG4FfpcK0ZAQXjg/RmZ8ehSpVp1AySZjudvvtislGPiwbvYmK+HH6Oh3yjvqhlI16l7lXXoowkAWpFI1GG3lT1clWmfnkXSqu26lGAzkKbHmW/vpEq7S1nbN8rhBGnrrKXRdc0oi3zT9kbYT/5g7IwDtAXyii192l5RRkO0FWVpravDixAtVRVbW4XP8FDjYHaS/urwnQaiKnbiQ5kclLgDEpRX4z85+CbE08FRYd4BToCqJbC9LWSpxKukXiUhCOPtdGVkKBEgPR+kafciPYDSDhxSxRICZB00eckp3fnP2YR0mzXMHvGkNSH4etMyEanUVp3WtqvGH2RPm761B2Wud+FzSHbSrXSPgK6VfKxreTGH2daOm/92V6Qo8euhiR2bys7xBNFsauwWlw/8k/IUe7myHydlHh0bkh9nktKfRYZrz5P6YxKNqn7vobJlBeZbyQBeTEfiqduKgZVcR8KE+a2jiD31MtKIp+6nL06tASMHrNopSNmQzrarGt4lpaFrfdqvD3MRgyvtBfEttvrgaXMYzbG8Cxqu14WXSsXFF+LC5SVPAl/XKVP+pvNyndlv9msfFfym73K9+R+3Mid70g9ibZT5/6ZJ3Cglraiy/k0DvkxKTab82RlbiVky2J7KLY4Mu7/1vJlq0b3o3M6hNaGBI+c3ltXfkELU5cFtpFjTyv0sIjbEv1ijTY3Fzb8xfz98xdsovzG8goAAA==",
            null),
        new(Loc.Mark("Big Space Station"), Loc.Mark("Large station-style craft for stress testing and orbital builds"),
            "SG1:H4sIAAAAAAAAE62d23LjuBGGX2VL19YUcSTou+QVUslNasol24ytrEdySZp1trbm3UOJBEhA6AMgXe0MZ/WzATSAD0Cj+dfq+PLe/9j8qz8ct/vd6lGah9Vu86NfPa6et2+/HU+b0/D8t6+vr9XD6nNzOB1Xj//+a7V9Hf6HTymGhy+b0+Zj/zb8/XX/8vt29/b0uT+chn/43+pxLR9Wfw7/0YPqYT9qDe94WH1tX0/vq8fmm3tYvffbt/fT+S/y10OQVpF0v3vb7vqn889HYXMRbjuWrl7o6pzuH/1ht+0PkdEsbRHZbFCbC2Rjk20k+5+f/cfTabP7fbLWXmSNCUrym56V9De3UGoZSkpwlBxDqeUIdQyhteBIKcmR0jov1XyzC6nY+543p1N/+PPpte8/YzUFVHvkF0oz1TRQ9bGaYarJjqNmuWqKoxY72OHl+CSf1Ch0XcYGrn8H66zdLPRjezjsD/3wm9PhZ88R7igDW8uQ0Q1p31mn2DxNDai+P7jlICIY46mWhPK6zUkrpBDgqxSrEKYpLoPmlSFWripC3MeO+4/N4elzs+s/omZQMt+mUZ/QFtfy/nwW4zhMLN5yDLWaI+VYdp61ys3siJYbtcvd2jSUS3QZ5RqXMLFXD786Hpd1XGG7hhTXQHUUG+0c9Iq20mjXgUYDksVGC0OOVR4rLUsOR0npEQMsvl6KsflxUDQMaBQGp8aJdNn2cWBxLWxKoa/9y+ZjZPvN8dgPuqt//uNv46/U2LDn0ly8fbBARz//9Z2BZ8Jw6HMtoLUCpsyh0bWQolyZhaddWyxsG46wBhYLMLkKGyMEDHSWUxuxq1rJ1DacNky0uchtOZWdaHMBvFXl2nH3zaKqkdCaD25GC8taQLUYN4VFeN0bfz1WMHQRfgeHoArzKazwUHuG8Wj6p2eNliILm5Oumu9achvFs7nW5eWgJlOb1a4rSNyHQdS1muFRcTdrNS5tAeViVB1mbV4hhiG8vBTEWsBC0hXFaCmn6qaXCVnuVI4Qd1ntOqeiiLOqBK6BVEHRctOdAE3PVxDPdAmp2juaTi3i16KpXEIIl2XomXiFMoE4GdJL/HVZmI7xXKjcmhCQjzuVszzLZer2DMtxOhZqonBgBkBQ0+F0LJquWhmnY2dqhTuCjkW1sCBqmS8co0hHorEsqI3Y6zoSjUVBEybaJBqrgspOtMmdatVWayN8PMyfYy8EqQ9uRgyIJ1n+6Aq/Btvf9l29xnxke3seQm62XzbktptuQhnos76GBOBJTqTrs+KJTTbk5pJoXIntjInS3c14goLX0vFdJz67bCjsnaSrvCd5FbUjLqSuLgaxIR6071EOioIvi8NzORyrcenV7DQApTs35Y4kQPwNNrO8X8CE286jZYV9IOMG+1qWDrhrH+yrwWMpyKOoCY8zSyCGOrEl7DFzEC9GZCmyDJtHZKb1cbcQLdf6hrd2iKwnYHaa4wbDgbEDCUUQOM56UK7SljjROnODNM60EyzXSeMhFaKosmOEkCTUyqI6iX1QklgrihozUafBtqjSE3UyJEO1N6gzCHdwdXCjEW5QlGnD1gT7IBZ+EQdyq4qgsLCOxdByexkUl3jHcjDC5UisDYIiPUApn/4UG3rZ9jMmVHfHAjBpl+lGcRdTFN8G8SpPSl7GBd66olBBIbP6PcrCJeChLKwgUk2uU4OgYB9HwW8jYZjbGzSJv2N9V9hIAvFgI2cbWmo4fGW2sa2y0RCtVn9yITW+g7uYPlJ3ZoQWZ8E3IuvFJMKxPe4eSYQWbHu8KuDZjrIvhL6sUGGDoi9AvjxllHwB8OUpo+AL8BdPWeEVXaIcM4WhmBdAXk7QsTQU8gJrAZ44RbzAUoAn3hLiAKvzxBHoFXle5MQ/S4MwrsgTbk04tLQI8QrV1BcgCUMChO9RAgp8lYWwkZ4tLMW5ajmvl890lqLei2619dQ8OqtXmk+ArpQlDhT3LEtwbdCu8qHkXQTlXuyvLkjHFb9DSciopVZCvEs3NxmnFMSbKn5uQeqdrS7vBS1IvLO5t5/MtCANt/lOwLPd0LazI57gt1iiXYEYeoYyvhUcTjp5HL/k1TbLwlnWZtmddKOOZXcFZzsUhvOxGLwLeSgLZ0MxeLooCWcjMXi6KAdnAwN4uhqvYL5uzBmOBOCCpou9zVH4mw1L4UlT8JuNSuFJO0I6GzjCk6bpFz6XAluwQ1k3c+BcxaMdA3xrjJe07D2sZwLvVSwDPRd0FOuq+eC5fA7ruKxbYzk1P3rtStN5pMtymrgfdQTXTspVfpO8iQm55YVQSawRKH17KRQZhzRR11UABtnIigw7mqRlza6uaijGLfd61VBEK28+hlENxbexv/DstpTd9na7qeB66DI1Qzrusy/7Hz82u9eBbI+nzcRyo7YcBv2XQ/918fXcS8Q3u3T05S34JPznvd+cju/b/uN16lJ2fgWpHJufBAQd+8/NYXPah8ASBygDbYC9Kfb5aEaUfosMXFhAM6BKInuysnB4NyxLB6bL7OV+znpFCTR4HKx0hqOQ3rheOkvGHwXrNR3qj5f8H9clAKRjN0kCbxKHzAuzPF0ioLf2bVnhKRIhvaBb4dj5jDpx3JeSORfkRH0pia675grhtGDsHEm0DeaDrav3wSTsBvTBFqgbzFVa1qB4pVw+KKJBOL4NHJh5A3YeLObG67ZAJ0J0k4gb1CmvblrSTqnw0DhpC5o09pYk3gaepgGXZI2+SZgNNE23wISB+EkSbgOMilfC5Q6pkOvRfjqt8Rvk+oeXrXBzRZ/gB5/hXClOvBGNXc2PAjw/oeJmqq9BKzqCxgG9s5yqyexH4dYkc6DE3kVdolwkVEPcGw6nEbpIB1xs+XMupg64oFJl9sQd4b/77e70dOj/2H/8PPWT4HSIa8BA/GVuNg1motFlBQRvA5umRCcJSskV0EzeZsCMYHopCAZ/2TLDYMd0RTrUTp4P0jItY1pNtOlEXIFTG5YgHtXvphqUmpOfI04KSGRwCdLQeSgiTeRw8dKiK85ooywOLkG6LU5poywe0x+kJaeu4+mTzuES1FVxhhhFZ3GZbec0ZqJOxvQHdV2cOUdZMqZ/Vi/Ob6PwNC5+TXe170XzEJbHZe3Ho2vh8rSMFltf+BKA3R8RbrGQfl+Ca+HyEtBJXJyPM7vKT0gPkGQWl7k1rvIqlsNRS80doSyyYoezJWeP0C53AD06nYvvHwqMzwA7HpXPZW6VK/Hy04mWivQP/USlMSEMcSrQP7TJlXhFScg4f+c3cF35ksWRSxZrs+pV/oXleBE3FAK+AWBbSLbCevg6QOgXNdbDdwNCj7iH9dShb4iS4mEons8Eni1o6MITmszjXTmE4hlNQm1XMGiHR/64egRNogwg5QoCJdOZzANyOYCS+Uxmy8v5s6MIMYhX4GdHhQHN4uX0iSUzCSNtBXxiyUxm0r+ZPXWDIKK3vwI9dYMcEMEr2gr7yQx/bTV4ajK9SWiJ27lTNxQZ+pJUYKduqMli3gq4mTo1leIk9Ity6NRUipN5jX0zc+qGwMLQP8qRUzdEzFBoj9uJUwuKCa2pph0tqKUfgFJVngVnRoG5kKEKciAMsRW2g1gIEDnPdnDPO/SEe9hOhfyEIMDiKwoaz+AhGh81yvkKisZzdgSxxSVfTIy4rTiKtcCXRhItIjJ71GJ9yEYnMQGA1iLvEsyMmsy34eUUUP/xUCMp1gpynFhoLakway+nOek/dHKQj8hxvh6jsYwZlyvOcTkRilEILXUuCJXjkcIipycThXYsKSTkbLLxolRhJHkRcLLUANH02OdYyOv0XUa67ssvZKS0r3BmhtRInBqBp3KIq+tEFQUhbwSO5dANhz4UQTqT75zFytFGk/HRPgQYOMdM5ATL1otahbHUWkVM5+ZdxdeBQLrwVVAjCsLFVBFXmuXOpsGIZTHdS6kxvAUN7+5luMtGb332h/7tMPwpIQ7D2beQ0TSf7ILmXxB2zwwwPyea2TjIRHM+FzZwChPsJex0RhW46FD4Wc9jLIsXHf7FmKDGA0YqjfWkxiNGKnO1nxNZyEgkq/ZiPGZM9nNz+eU8/bCgsSO/2pKhKUyPTEcdZjAWNjJSUHs9Fjcm+7RJprVrQEbQqcM+wOKnkzp0xJNM+3GNx454ZunJzEp67MhEtGF1VY6PHXlY52ep2wHS0Iml59VwMUEaOs+0CNdLb2ZIk+zLZnKn+aUWByJNshObkZucqAojDZlaOlQ8iyMNmU86+HwVSZqGWmqsIUBjtBzITqEWalTBEMg1SL0VXgd/LgUCP1oUSRcNImq56ck+KkBmAUjKedIIbC8gHN6VRqMb7CpauHxVfBPIYFfR1lLUm4vNmF63xl5suvS65VH5RmBTp9ctv0RgBJa8y9Wbi2UvcIXWfn+4DG1/3+9ep68znt8xfiLz+fxHKVbnd18ej/dSL4/18vFlTT8+lvPjMe/L+LibH4+f/nkeB5PF40uI3vOot3x+ibAbn6ulTNvOJurlcxeeD4vrX99//R+1PvVdhH4AAA==",
            null),
        new(Loc.Mark("Five Stages"), Loc.Mark("Five-stage rocket with RCS, landing legs, and a parachute"),
            "SG1:H4sIAAAAAAAAE6WW0W6jMBBFf2XlZxLZYxvj/MO+7ktVIUS8gJpAZUizq6r/vs4mFE9kHFd9SojDYe69w9jvZKxbc6x+GTt2Q092IDPSV0dDdkT+GKeqMSPJyGtlp5Hsnt5Jt3crr9T9VldTdRgad1kPx2PV78s3425wK3/IbiMy8td95NT90Zoz2bGMnLv91Lpv2zwjremadvp/8ZHNWIGwo3GPrabBYqTSYRLdwkKSiGTrsYSSXzlzZUtBdCt8jFdQvo7Z5Avn2Fk7WONumezJJHAV4l5k1u1pMjcyu5IlrJE8oQUiHVwMXd+UB9MgsWoVJRaUjqNmwRdWmmCPzXDH/D6ZQzlV/ctdtJDQJExEUbcq9RIv+FUBqipPQTEmwyyxLTwWTsL0Tdcb90rYvjN3HczA773C1+kly/RDIP0KD2j07ZrFAoTFoq4DlmScomGW9vMECOlsq/NL+XbnW8Gz2/rP0+ESZrhdAOHjQ2UutRApsmVUtr6yABbZ3K9LIZZKYsk8hRXsvdZYN9GRTNCAHeRh1Rw5qKMOzpVqHq4UOcjjjcP4FcbpIltuYSVaHp8EM0wwugKj/gvM48NglqlEWCayjKtHgTC4FQfF1xPhj/Km34HH4/50FXTYVZS3iOcNswtymWCFP8GEP64FJMFyUGEYl6g0nkQrKE+ixXvxk6ZXhDKFDkIyFHA99PsBj34NqyMRhZIjH4Pd6dM3kH+HX0S9mA9gYu0c56Meb4Kbm7WqSNgEZdI5JF/ZWC6lPX/8A8n2OdQ0CwAA",
            null),
        new(Loc.Mark("Spider Walker"), Loc.Mark("Four-legged solar walker that trots until STOP and rests to recharge when its battery runs low"),
            "SG1:H4sIAAAAAAAAE6WU0WqDMBSGX2WcaxETnRRfY7BejCGpHpqs0UgSt5XSd1/oxE7QJdbbP/DxnU/wAqbi2LBX1EaoFgr6HEHLGoQCXjpRo37aM3lCDRF0TFsDxdsFRO2eeS+lWytmmVRHN1jdG+OWbyiSCM5QkF0EX6K2HIo8ziLgKI7cutc4u0YDpVIaJ5ROqwOWw+xQhN5YNB1ZJM7nWQdmLerzBDdspZGiGYC/cjQZgXQql49ALjoyoX0o0dpS46eSvcXJrfmIS5ZutdxtxNPMnauVZfb2Ncgf6G4eemoRgyUTv6ThovU45isVXUbqNSQrO9IlR7IhZLhmYEmf5QMpU68jXZkyXZKkG1KGawam9Fk+kDLzOqYrU2ZLkumGlOGagSl9lmtTdskEaJRkuuxYi3LAjn/cOzadVyUxvWPJ/1iareO+X38AlaTsD+8GAAA=",
            new System.Func<GridBlueprint, FlightProgram>(PresetPrograms.SpiderWalker)),
        new(Loc.Mark("Tank"), Loc.Mark("Six-wheel tank with a jointed wave motion gun turret and a droppable bomb"),
            "SG1:H4sIAAAAAAAAE9VYy27iMBT9F68Dih8xDrtZzn40m1EVueCBtEmMnABTVf33cfMAmwYulExGbUVwgrj3HJ/7Mq+oXKxVLn8qU6a6QHMSBaiQuUJz9EMWzyhAG2mqEs1/vaJ0aZ9ucGgfLmQlM72y9/u1Ulli9E4Z+/wPmk9wGKAX+y4CtE+X1RrN8ZQEaK3S1bqqb96CzhjBnrFHWVXKvCRLpTYn1qyFhTaFxWmxhEH9b822q4cAlc9p4ZiwJrNEZ+lOIRdH6P05sMIp9z/DDkoCUI5uYEwhxtGB8L+kxC5TukXDCGAUjkKIXyZ0i0QzgNA4ConLhG5KsxhghEfRiAKlA98gEoUqBx5FJQqmM6YNDu4VsGPp6grZlFxbxLgLTThY2JWlhd/rCMp4OpAfDmmMB3IEZTyO+0SspePdtZH0OhGt93NQBCQiaXM1crFgL5yEfbG7wwkqGhPMGyTMD23rPZhYAPWWtAs2FCoWgqharai/P5MWjXsZEhc8ybADrt9GqW/FKlP1gMOnjHESRgyzEAtBeneTCsxjq/KU2i8wXu8r5pTXgSf4LBqOCYGYNESwnwu10NRCOCxGmMwYVH4J7h8fjxHQLUYAC9bnpm5+GHVJvZlkpC2FinuLMjoN01p3bF/1Yiy0YIuY9e/ppIVMmtVN1fvTYKE2M4nPgmUHsOxKsHlqjDbKeq7MVt0PHmxM7RBJTged4y6frLoPASJGV7KqT6d4eFZwk+tLyvOseMeK/0dWEdwkxRdkBbZY8hW1Atstib4gK78x7+VOJbl+95astkVHrAlCK1omX+wh0Iali4o647Ljljle/I660Hkui2WyU2Ul3ZNI6HlYGLWvOfeNQvbGsQ/1wkYZ71TQTRPOtXn0qZOBc+KNoFbXgJn1/FA2LA7wsFTjEOfClfmr4zHhbmB+h8pkqUyykEWhu4ATnVxVWthvCy6wCOm5mGNHP64XsGOQC/zDaZMpH++G2wfuV/+lWujtJjv8WEniLutKtZFGVtp8zzfbrLSnETKLLSQW9Wee7+WkGuv8sZsPw84BbMQvfk/a6pIYtdPZtlKeaLQTLWYY4/dD0jnjD29/Afg55+rWFgAA",
            null),
        new(Loc.Mark("Escape System PoC"), Loc.Mark("Pallas with launch escape tower and large parachute. Tap the tower to abort"),
            "SG1:H4sIAAAAAAAAE3XR0WrDIBQG4Fcp59qGxCVZ6u3Y/WCwmzHCwZzFUKMSDV0pffe5ULpY2js5HD/+X0/gpaIRP2jygzUgeMXA4Egg4NVLdLR5P/pA4+bNvgADh1PwID5PMHRxxRV8F6cSA2rbx4HG2UjV0nK1RWe1tnHhB8S2YHAE0TA4DF1QIPKsZKBo6FUAUWX8zK7oU56g0o4jmq51qDX6C1cv3DYacqJDDH6F+RpO2CJhYxeUag50Efki1quAzb8T066l50T6nkm3Ac0+zVaV9zPtsnpllWlZMv1gqHU0UT/FU0rWzYOaWbMm06KKMHg1kO5u8t238uQvSp5Ynv6eLdjpJtdj6uv8C0vObN9lAgAA",
            null),
        new(Loc.Mark("Winch PoC"), Loc.Mark("Winch test rig with batteries, cable, and tank payloads"),
            "SG1:H4sIAAAAAAAAE53Sy2qEMBQG4FcpZ21lTLw1275A6aJdlCJRT8cwmohmmMrgu9f7BZwKLj3B7zf/8Q5llGDGP7AohZLAiGOA5BkCg08ho+TpTb2CATkvdAns6w4ibo7yQoXYjCOuearOzSRSWcZlHIwnv8Bsy4AKGCUGFEpz3fnN7CZinQA7mb4BCYpzotsHtzYGPORaY1Gt+GEWlKnIep289PppW7dMd6nbk55bK/jnimmgubz0Ku3QZ9edIMckM0Saj54lspJubV2BHdiD5E23b7rJ1VXG70rp8b3tEpY4i3iY4kbEOG9D/C6EeNshczF0LuZBLYShjNcrbXMCrDBFvY5zd+5kLzPInEF3dkqtgzu192B6EHb2YOcg7P37F/YqIY8gv/6u/wCYeCmquwMAAA==",
            null),
    ];

    /// <summary>
    /// Decodes the preset's share code into a blueprint, or returns null when the code cannot be decoded.
    /// </summary>
    public static GridBlueprint? TryDecode(Preset preset)
    {
        // Any exception from BlueprintShareCode.Decode, whatever its type, becomes a null return.
        // A caller therefore cannot tell a malformed code from any other failure, and must check
        // for null before using the blueprint or passing it to the preset's Program factory.
        // Nothing is cached: each call decodes the string again and returns whatever Decode
        // produces. Two calls for the same preset need not give the same instance, so changes made
        // to one decoded blueprint do not show up in the next.
        try { return BlueprintShareCode.Decode(preset.ShareCode); }
        catch (Exception) { return null; }
    }
}
