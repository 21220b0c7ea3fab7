/*
 * Decides, for one joined Linux server, whether the browser parts must be put in place, removed or
 * left alone, and turns that decision into a shell program that runs on the machine. WorkFor
 * checks the server's state and collects the wanted agent accounts through Wanted. It gives them
 * port pairs through Assign, builds the nftables text through Table and compares a hash of each
 * expected file with what the machine reported. TurnAsync runs Program over the given connection;
 * Program starts the script from Step as a transient systemd unit and prints a marker line, which
 * Outcome parses. Retry state travels in BrowserMemory, keyed by the work's digest, and in the
 * JobTries for an unreachable machine. The step writes its own result line to the state folder,
 * and the next Program run reads it back and reports it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Valberix.Owner.Reads;
using Valberix.Setup.Install;

namespace Valberix.Setup.RootJobs;

// The browser parts of a fleet server: Google Chrome from its own repository with the fleet's
// policies, and the fleet's own nftables table of the agents' browser and screen ports. A server with
// browser-capable agents gets them put in place; one whose agents no longer need them has them
// removed. Nothing is done while a job or agent work runs there.
public static partial class Browser
{
	// The fleet's units and the lines that belong only to them.
	public const string UnitPath = "/etc/systemd/system/fleet-browser-ports.service";
	/// <summary>
	/// The install step creates this folder; removal deletes it with rmdir, which leaves it in
	/// place while other drop-ins remain in it.
	/// </summary>
	public const string DropinFolder = "/etc/systemd/system/nftables.service.d";
	/// <summary>
	/// On removal this drop-in goes first, before daemon-reload, the unit's disable and the table's
	/// deletion, so no later reload of nftables.service loads the table again.
	/// </summary>
	public const string DropinPath = "/etc/systemd/system/nftables.service.d/fleet-browser.conf";
	/// <summary>
	/// Each install rewrites this file, but it enters the added record only when nothing existed
	/// there before. Removal deletes it only when it is so recorded and the browser package is no
	/// longer present.
	/// </summary>
	public const string DefaultPath = "/etc/default/google-chrome";
	public const string OriginPath = "/etc/apt/apt.conf.d/53fleet-google-chrome";
	/// <summary>
	/// Staging folder for the two policy files: put creates their temporary copies here rather than
	/// in the managed folder, then moves each into place.
	/// </summary>
	public const string StageFolder = "/etc/opt/chrome/policies";
	public const string PoliciesFolder = "/etc/opt/chrome/policies/managed";
	/// <summary>
	/// Each install rewrites both policy files. Removal deletes them after the packages are
	/// handled, whether or not the parts created them.
	/// </summary>
	public const string FixedPath = "/etc/opt/chrome/policies/managed/fleet-fixed.json";
	public const string PolicyPath = "/etc/opt/chrome/policies/managed/fleet-providers.json";
	// The fleet's port table and its folder.
	public const string PortsFolder = "/etc/fleet-browser";
	/// <summary>
	/// One line per row, as PortsText writes it. The step checks this text with fits before writing
	/// it, and later reads the file back to set up each listed agent's browser.
	/// </summary>
	public const string PortsPath = "/etc/fleet-browser/ports";
	/// <summary>
	/// The text Table builds. The unit, the drop-in and the removal step all load it with nft -f.
	/// </summary>
	public const string TablePath = "/etc/fleet-browser/table.nft";
	// google-chrome-stable's own repository: its sources file and its signing key.
	public const string SourcePath = "/etc/apt/sources.list.d/google-chrome.sources";
	/// <summary>
	/// Written from KeyData only when nothing exists at this path, then recorded as added, so
	/// removal can delete it later.
	/// </summary>
	public const string KeyPath = "/usr/share/keyrings/google-chrome.gpg";
	// The lock a browser change holds while it writes the port table.
	public const string LockPath = "/etc/fleet-browser/lock";
	/// <summary>
	/// The broker's account name. Wanted never gives it a port row. The install step requires its
	/// uid to match the broker uid it is given, or requires the account to be absent when no broker
	/// uid is given.
	/// </summary>
	internal const string Broker = "fleet-vault";
	/// <summary>
	/// First line of every table. The step's fits check skips lines that start with #, so this text
	/// is never checked for ports.
	/// </summary>
	internal const string TableComment = "# Valberix writes this table whole from /etc/fleet-browser/ports (plan 04, D11).";
	/// <summary>
	/// The devtools range holds 100 ports and the screen range 90. With one of each per row, Assign
	/// can hand out at most 90 rows; the step's fits check holds the same ranges both by pattern
	/// and by number.
	/// </summary>
	internal const int DevtoolsFirst = 9300, DevtoolsLast = 9399, ScreenFirst = 5910, ScreenLast = 5999;
	// The unit that loads the fleet's own nftables table, and the drop-in that loads it again after
	// each start, reload and stop of nftables.service.
	public const string UnitText =
		"[Unit]\n" +
		"Description=Valberix browser ports: the fleet's own nftables table for the agents' browser ports\n" +
		"After=nftables.service\n" +
		"ReloadPropagatedFrom=nftables.service\n" +
		"\n" +
		"[Service]\n" +
		"Type=oneshot\n" +
		"RemainAfterExit=yes\n" +
		"ExecStart=/usr/sbin/nft -f /etc/fleet-browser/table.nft\n" +
		"ExecReload=/usr/sbin/nft -f /etc/fleet-browser/table.nft\n" +
		"ExecStop=-/usr/sbin/nft delete table inet fleet_browser\n" +
		"\n" +
		"[Install]\n" +
		"WantedBy=multi-user.target nftables.service\n";
	/// <summary>
	/// The leading minus makes a failing nft command not count as a failure of nftables.service
	/// itself, under systemd's rule for that prefix. The table is loaded again after nftables has
	/// flushed everything.
	/// </summary>
	public const string DropinText =
		"# Valberix's browser parts: each start, reload and stop of nftables.service flushes the whole ruleset, so\n" +
		"# the fleet's own table of the agents' browser ports is loaded again after each of them (plan 04, D11).\n" +
		"[Service]\n" +
		"ExecStartPost=-/usr/sbin/nft -f /etc/fleet-browser/table.nft\n" +
		"ExecReload=-/usr/sbin/nft -f /etc/fleet-browser/table.nft\n" +
		"ExecStopPost=-/usr/sbin/nft -f /etc/fleet-browser/table.nft\n";
	/// <summary>
	/// Written to DefaultPath by each install.
	/// </summary>
	public const string DefaultText = "repo_add_once=\"false\"\nrepo_reenable_on_distupgrade=\"false\"\n";
	/// <summary>
	/// Removal deletes this file whether or not the parts created it.
	/// </summary>
	public const string OriginText =
		"// Valberix's browser parts, written and removed with them by the owner's Mac:\n" +
		"// unattended upgrades take Google Chrome's updates too.\n" +
		"Unattended-Upgrade::Origins-Pattern {\n" +
		"        \"origin=Google LLC,codename=stable,label=Google\";\n" +
		"};\n";
	/// <summary>
	/// 104857600 bytes is 100 MiB (100 × 1024 × 1024). Each install writes this policy into the
	/// managed folder.
	/// </summary>
	public const string FixedText = "{\"RestoreOnStartup\": 1, \"PasswordManagerEnabled\": false, \"BrowserSignin\": 0, \"SyncDisabled\": true, \"DiskCacheSize\": 104857600}\n";
	/// <summary>
	/// Written only when no sources file exists, then recorded as added. Signed-By names KeyPath,
	/// the keyring the step writes from KeyData.
	/// </summary>
	public const string SourceText =
		"### THIS FILE IS AUTOMATICALLY CONFIGURED ###\n" +
		"# Changes to this file will not be preserved.\n" +
		"# This file will not be recreated if removed.\n" +
		"X-Repolib-Name: Google Chrome\n" +
		"Types: deb\n" +
		"URIs: https://dl.google.com/linux/chrome-stable/deb/\n" +
		"Suites: stable\n" +
		"Components: main\n" +
		"Architectures: amd64\n" +
		"Signed-By: /usr/share/keyrings/google-chrome.gpg\n";

    /// <summary>
    /// Base64 text that the step's key function decodes with base64 -d and that put writes to
    /// KeyPath, only when nothing exists at that path yet.
    /// </summary>
    internal const string KeyData =
        "mQINBFcMjNMBEAC6Wr5QuLIFgz1V1EFPlg8ty2TsjQEl4VWftUAqWlMevJFWvYExBOsOZ6kNFfBfjAxg" +
        "JNWTkxZrHzDl74R7KW/nUx6X57bpFjUyRaB8F3/NpWKSeIGSpJT+0m2SgUNhLAn1WY/iNJGNaMl7lgUn" +
        "aP+/ZsSNT9hyTBiH3Ev5VvAtMGhVI/u8P0EtTjXp4o2U+VqFTBGmZ6PJVhCFjZUeRByloHw8dGOshfXK" +
        "griebpioHvU8iQ2UGV3WNIirB2Rq1wkKxXJ/9Iw+4l5m4GmXMs7n3XaYQoBj28H86YA1cYWSm5LR5iU2" +
        "TneI1fJ3vwF2vpSXVBUUDk67PZhg6ZwGRT7GFWskC0z8PsWd5jwK20mA8EVKq0vNBFmMK6i4fJU+ux17" +
        "Rgvnc9tDSCzFZ1/4f43EZ41uTmmNXIDsaPCqwjvSS5ICadt2xeqTWDlzONUpOs5yBjF1cfJSdVxsfshv" +
        "ln2JXUwgIdKl4DLbZybuNFXnPffNLb2vPtRJHO48O2UbeXS8n27PcuMoLRd7+r7TsqG2vBH4t/cB/1vs" +
        "vWMbqnQlaJ5VsjeWTp8Gv9FJiKuU8PKiWsF4EGR/kAFyCB8QbJeQ6HrOT0CXLOaYHRu2TvJ4taY9doXn" +
        "98TgU03XTLcYoSp49cdkkis4K+9hd2dUqARVCG7UVd9PY60VVCKi47BVKQARAQABtFRHb29nbGUgSW5j" +
        "LiAoTGludXggUGFja2FnZXMgU2lnbmluZyBBdXRob3JpdHkpIDxsaW51eC1wYWNrYWdlcy1rZXltYXN0" +
        "ZXJAZ29vZ2xlLmNvbT6JAk4EEwEIADgCGwMCHgECF4AWIQTrTBv9TwQvbd3M7JF3IfY704tHlgUCVwyM" +
        "0wULCQgHAgYVCgkICwIEFgIDAQAKCRB3IfY704tHlkGrD/9aIOPxoABbhHDa+GbM1XHSeV99q2UOIsYc" +
        "A5Jg3k2+Vbjr/006cL9Kk+rdbruZJtERo2z+HVVhkJisvySbsd0UbWfiY5AdHzNPazpitbX9cNYi0ghD" +
        "ZsD5UgP3cWdx21BJPO0v9PBG9U4z1TQ+pmsQphtNzMC4tK+AH/7WTXnVPzKXTYziIEIPgHeassSj7Yfw" +
        "a8kLiBR5tAehHDNNMi/mMf4d6a+wO46xhhRx/BLjoaIxsZw9f5VxDAqGbCrW8IccwJX8vTc89y+6vpzS" +
        "urdqYrplZWGpcnfT3SPBxodLhS7wMehdy6NKNO14vDGR/GP43+6oZ91Cyv2CYHSPpZM6+qMwMmGVkHS2" +
        "6PrCVPhPoDywf/7UeFsC4KZMI6LIGD2YI9UEOlcCAEbRwWVjXCSwRZ9vRkxOxK4QxNMLAIf3YmUZPnqG" +
        "VcvNssgsapvjmI3CAWpAPWlP5GTcHxrVGiYz7hNZcA0PfgxFpmB0QXNxr/x737I9Q8FCZasSlNqocaiK" +
        "F6gKBxFOKfiKx5DRZ63EZ07Z3HE6y+w3+97UIJhjxVrONgb7ZX9paE8NtLG/X0ZldUzqWngfnFVasnCD" +
        "iQC+ls2Tu9Oa+yMJrMe3VM4EcZTjYoESUjKzEHP72hn+GoAk7saWWVK6xYUJPM18Ua1mGx8xwoXt/t95" +
        "W40b92HbJrkCDQRXDI3IARAAqy/YB4Xa+oEF+GTAObJaetvMTqxwrHSzueFjXT0SnhR1yakkiYt37PBc" +
        "QViOBZ3o3ilBmxfjKzpRaSqhC8WjI3u28Gcmqd4s87WR7Mz92JjqEwSb0RBinQpC/NnC7AoWA/z64BPH" +
        "K75IUp6vXr3LCgJ84jMYP8AwgoVC9xL6qNvQXqAfNX/hPcJK1EzAk/5Fcbd6RkWpSl9FIa7Sq6ZvMkX4" +
        "7nyX8I5HcIL4p5ERmdhq1h4+C8zG4vf7nWGiWeumMNIRFOFEsVAfbzbZkha2+BAfdU9q4XOvHYEOI2AS" +
        "OyuBG2/F2lgMW/iAKt9ZdVJIhAN9heKlDKC+qwoQeMupx8Tp077PlxG+UwcF1aIIy0Sk0LOVPx1fZe4/" +
        "hwHIZOct4ptjdlCpjMR6qLbz2WVGT3WgkcVHnUH/YEdMi2VflPQXA7sI8y/8467YTWWJRBieh2f0y0k6" +
        "eHQx/rl7i6jFVsuYqrirZ265zU0Lb+bcA/gI6YMutGCzifWGoieBo4nzqc0pPN3tayd6f6V+geTVkIp1" +
        "S2Sc8cnjqId4jI3Zgg0pxFy6wpmL+YOo8lf1m3eBmBbjCvE0+/j0HVi3G2fy8XOcNLPnO/n+Tn5ilzuS" +
        "jx551LKxeQwWikT40nKcHj0IrcXiIJVIBDA5Da7gYbtT8wsXdwbV4Lvvit1naB91XIMAEQEAAYkEWwQY" +
        "AQgAJgIbAhYhBOtMG/1PBC9t3czskXch9jvTi0eWBQJXDI3IBQkFo5qAAinBXSAEGQECAAYFAlcMjcgA" +
        "CgkQE5e8U2QNtVFBJg//QTCvdPt7SyhPPyDhAkstWpkNl1fwh7PTiJ00e68C7QDB1nbCXQL60yQPuXhH" +
        "ZojoEp7/3A+d2T80l75lhwP+7PKIoglAPjw+uJ82fC8e70DzSsTgGmlCemUQ16GJttZoY0lA40YUnHtB" +
        "NiUWNLks2UbUBfqZCPG9vjbfM5ZI6YRqZhdgGZjIwbq+Sv9dM/OyV2TLxcW4+slRmyUv9aXHfVdDUiu2" +
        "Qcc5ipbCvSFNznT/Y7wfR7CX90FkurcSaKdln62xO6Ch/SPhJvFiGmXD32cbBs3W5fLgvz91Y5Redjk6" +
        "BpMpk8XXnNEzFc30V7KUFVimnmTOt7+tEjqZDaVp9gd1uO93uvIcXkm9hOhINd3SbMXacvObqPCw7zjt" +
        "k13kZ1MPr+9x5/Ugm1rWdLAD+GEu2C2XPr+02dyneUR0KMAzHb2Ng8Nf4uqz0kDFwke5+vzajrAz1MXb" +
        "hDytrw1u8Hreh1WJ0J+Ieg6wgUNStrMfxe5pDPJmQjRtvMuaAwC8w7q7XM9979Mrot0mDsB4ApJw4lLf" +
        "wPmabBoPVsAGvrt5sD9fkd1qiZIMpV1Rhp7B9MYEiytaYKYql1v5Z9fih0Wk3Ndb+qySIGnlZJ6wq83V" +
        "BSQslkNkPWTPb75e6XkH3uzkvEtMtHC+Aug1pQWveWd6PM0uB0Gl/oWeQDn2zJEJEHch9jvTi0eWVo8P" +
        "/2OVSzfPFfPUhJSwzmgNX2WsW6WN91wtbf0oUpORK4otjJETUTvurVHPin473mSAeIypzMO1pHS6Q1uy" +
        "Pj5Em8x7BgGza1hBLUTvTIpRfS+J54hoaQL6XGnrE3/QIl/AxGK5aqc9h7EqsTbhPckg6BELWueKg1Pp" +
        "CGWtQ1igCcsTUt/kgJ54TjT7dUyuFCAapVgY6lMlEta4dIYJdbeQWkZR043o6u7R0HvYHl0P13thD41g" +
        "uhdZsPNah6km5hd7IEXuBNo/HReSHniIzCKolpIkJyn9X1g+SKJ5aQ6MvFd2L4pkqJKt+nNvkoQXITw9" +
        "yExDHJSQChX5QnweeJoU0S2Qc6W9jL9qyOw3U+su2/oPzTk2xRu1CwiYLeNjZSNYhU9Az78CsvNrZUUK" +
        "CmiZrkmN8tRlFFps3TaF/fodwuYfWPC/R9WpKbtaqjjz3PqXHYbh5NyURVw/EqvMy1yP26PsQn41tE5E" +
        "bndl6P2YzjAZQLKNTc584BXq7Tqj55jeeH/sS2XXv5gF2S+tm9+Nwyuavl1mC5CNaL+KbkX6w/OadINU" +
        "OArQW2HC1SwqP184fN9cJCx3NeB24kKg84M42qQPUOIHfiu0R06JKaPWibk9WAU6ssQLcrbRs5NZ0ySq" +
        "JWU0tpS/W4Zlz1YjYtnce0VAbz25OAACZ0adKnWgKv8OuQINBFiGv8wBEACtrmK7c12DfxkPAJSD12V" +
        "anxLLvvjYW0KEWKxN6TMRQCawLhGwFf7FLNpab829DFMhBcNVgJ8aU0YIIu9fHroIaGi+bkBkDkSWEhS" +
        "TlYa6ISfBn6Zk9AGBWB/SIelOncuAcI/Ik6BdDzIXnDN7cXsMgV1ql7jIbdbsdX63wZEFwqbaiL1GWd4" +
        "BUKhj0H46ZTEVBLl0MfHNlYl+X3ib9WpRS6iBAGOWs8Kqw5xVE7oJm9DDXXWOdPUE8/FVti+bmOz+ICw" +
        "QETY9I2EmyNXyUG3iaKs07VAf7SPHhgyBEkMngt5ZGcH4gs1m2l/HFQ0StNFNhXuzlHvQhDzd9M1nqps" +
        "tEe+f8AZMgyNnM+uGHJq9VVtaNnwtMDastvNkUOs+auMXbNwsl5y/O6ZPX5I5IvJmUhbSh0UOguGPJKU" +
        "u/bl65theahz4HGBA0Q5nzgNLXVmU6aic143iixxMk+/qA59I6KelgWGj9QBPAHU68//J4dPFtlsRKZ7" +
        "vI0vD14wnMvaJFv6tyTSgNdWsQOCWi+n16rGfMx1LNZTO1bO6TE6+ZLuvOchGJTYP4LbCeWLL8qDbdfz" +
        "3oSKHUpyalELJljzin6r3qoA3TqvoGK5OWrFozuhWrWt3tIto53oJ34vJCsRZ0qvKDn9PQX9r3o56hKh" +
        "n8G9z/X5tNlfrzeSYikWQcQARAQABiQRbBBgBCAAmAhsCFiEE60wb/U8EL23dzOyRdyH2O9OLR5YFAliG" +
        "v8wFCQWjmoACKcFdIAQZAQIABgUCWIa/zAAKCRBklMbWmXwhXluJD/4mavm5UQ84EczsNesfNL8gY3zz" +
        "lCnfvnUlJHK+CoYub4wcoDXVUlnCmWgSlZHQZgr3/qfW2MM3y/kXcbxhL/FijUzY3WlnCdnIVNjuB+QJ" +
        "t0LHbkP7En/o085ZzHuzaXxfZ97qN+KPsRBTjnJ8hd3B64cVjgnXva1+pG51EK4iDF2bXiWPHvUbPiL+" +
        "Og6C9XjpWrwIA1CWyH/4i7dtfTnbViO2aqKQNHfrXJ+xS938Lr8r5+VmUWByHqweBGIASOmwsJeSUHoz" +
        "kZYbmMdaJJ8j458zyfS6LO+HIa3+zhzidOoiEH9c5QvVf54gNsYjPTcHj7U0DgkxCVQeiBKBLR+q6M6Q" +
        "Ha4qax/X0Z2ZCcSDTZwqGJNaKfcFYd8X1B2zgrxkGweeHKjfmpqfXRKrggHumLdVqHU7KS9cz1yeTL+N" +
        "w7ne+kzRMEA8sLnm4ODRUJwUz12RqS0GG1FYV0rjJVWVzRFMfMUs+7xAptEuMdoddkQSmytkXyOKAqv8" +
        "KQ9XUEbGWikmCxW2cOY9spOpwQa7X2oXe7FlV9RfmHYrG03k+YlIREgFqlvWwsgpzURculd+CIFvT3vc" +
        "i7vFm1UiQBb5wC8bHOoRsr7OXW1267lipouZr5OrQhVnRZQVa64cdUIKjLXEt4790uxh8ggNwktZRILI" +
        "n2JHjgEQICdYWeQb1AkQdyH2O9OLR5b3MA/8DRZi0s7SLQwaQiJrT7GrACsIMjYo6SapUVxDMF28QfAN" +
        "W809ANpq2Let+yADmEibSgpiDiO7rq6PvYnHmPyxmTbEwMtm1bDi0j55/TybnNN6hnUo8F+o0ywCJjf" +
        "oT8GDuBX50ODoOYUMmIoYwyMz/UtNi8iHtxTBPR5b7l1Vt8EfUb3wrwGa4i22mjgLKU49h7Oyi1VYZRr" +
        "M+0hlrmaLF79tT9msDnn83mgq9qefkJuU4nBqUXui/CY5b8vJXC+8tD+q1wCiUM8uv2LJs/5JyK80zFJ" +
        "bkBXA/ZCYtU0LJEpUf7HjbIAdCMDWjpc4j+IyjU+Axv+NkMLgYRhaadnPRVzqY8f2T2Bs+EQWk2i61BV" +
        "QMqakGtwBWIMCp2fnGDCxIL/FCN1kIA0J0h9ommhMgZdOJaAktsddr/LwVh/hcYX8Mfy94vPs+E3Kb6O" +
        "iiwPkkN6umQvdFa9Rhh9SUNvmtXzMo3WELLobtvVKC+fdFVatDsJurTRKLDKEvPjSxFlJ/T8t9yItTBA" +
        "Z7+ab4nJhWoEbzkVTgNizLCJNmdAEtiKa9dEZOZl0DVmxBhB1aqMfHA3S5UhZXmGBHwCF6PcpnM3C4XY" +
        "2MjQ/sRxdFa7/HFBKOO176h6HyujQ/AyOllmvJCCg9Hz0Wk0tjTMFsnAbh7dB2GTNQwBNZ60gUCWR+mG" +
        "5Ag0EXTX8rgEQAKyRkvTxyusp9fZoPbDw5RLeNUZJbsrXQmv92CXpkHtfH/Ldz2WEGKbuhEiyXq2lH8M" +
        "E/nRSdMiAFu/Kdsnq1tYam23rgDOcjt6X2kfSTrcM4px+pFSAkpMzg5RlKRy6pDaqeS+f6DSiIndWFpV" +
        "g4l0l8kX+kuPk6LdQQvZp+gR3Tjz+VkRoBNG8SouP6HalJ8RMSXnAJbJGe4xK7prL02ZXNHGImE8MZba" +
        "mlBPEm5oqP7pWrDlYhK72exHFM8TUNbx/stjI8HCC6W25JgpmgJ1+hgTx9/jvWhki4IpwZJIEdBtHowF" +
        "MPoom2rMHOl8nzNkmZU7iWDQImCn3FfZBnyE+SloFuerYkIxLXOuIIw3yIaFbpkdiZlAm1a65u5m3nVU" +
        "v1CYRRSEIXW37eV3XVJqjBjg0UogtR1hsLbMA5AgQQmRZEgcqV65zbNhI1KheXTqgaDAIpBvmX4uVxgf" +
        "Hj78Xf4rPICrQ2oELWsyeFufe1xyR1nKEsSmfH3/LffKmjplnSzp0sauZKkml50TPrOvyyIFri5Pci9U" +
        "XjGN+nNK3dwwP8vOFueTmidR+SagKZD+mS4qkyvfmEe10PGyEtws8WROdwyMRUA4FOgcNsoNKmW57Imb" +
        "jwQs+L1ma7I27tawHxNZUQCRRKHF14cAtWljUP4yNcr5nlqnr+2mmP5+bABEBAAGJBFsEGAEIACYCGwIW" +
        "IQTrTBv9TwQvbd3M7JF3IfY704tHlgUCXTX8rgUJBaOagAIpwV0gBBkBCAAGBQJdNfyuAAoJEHi9ZUc8" +
        "s70TzUAP/1Qq69M1CMd302TMnp1Yh1O06wkCPFGnMFMVwYRXH5ggoYUb3IoCOmIAHOEn6v9fho0rYImS" +
        "+oRDFeE08dOxeI+Co0xVisVHJ1JJvdnu216BaXEsztZ0KGyUlFidXROrwndlpE3qlz4t1wh/EEaUH2Ta" +
        "QjRJ+O1mXJtF6vLB1+YvMTMz3+/3aeX/elDz9aatHSpjBVS2NzbHurb9g7mqD45nB80yTBsPYT7439O9" +
        "m70OqsxjoDqe0bL/XlIXsM9w3ei/Us7rSfSY5zgIKf7/iu+aJcMAQC9Zir7XASUVsbBZywfpo2v4/ACW" +
        "CHJ63lFST2Qrlf4Rjj1PhF0ifvB2XMR6SewNkDgVlQV+YRPO1XwTOmloFU8qepkt8nm0QM1lhdOQdKVe" +
        "0QyNn6btyUCKI7p4pKc8/yfZm5j6EboXiGAb3XCcSFhR6pFrad12YMcKBhFYvLCaCN6g1q5sSDxvxqfR" +
        "ETvEFVwqOzlfiUH9KVY3WJcOZ3Cpbeu3QCpPkTiVZgbnR+WU9JSGQFEi7iZTrT8tct4hIg1Pa35B1lGZ" +
        "IlpYmzvdN5YoV9ohJoa1Bxj7qialTT/Su1Eb/toOOkOlqQ7B+1NBXzv9FmiBntC4afykHIeEIESNX9Ld" +
        "mvB+kQMW7d1d7Bs0aW2okPDt02vgwH2VEtQTtfq5B98jbwNW9mbXCRB3IfY704tHliw+EAC5FNOwkABx" +
        "ZZ1C8K4wUDl2Oe7mewVRhVNqvTWS4uibvFax78HDyLNqKmfi+yRHSQsDAkKr9GzmBc1DOabp4V+IRwj0" +
        "vADHbcpwoGM7EJ2Go/0RtdZiTP98B8DMACu17NwjM1l5EUExqjGEeXp3jEZGMSE8vqjq8djkvl8s5mUM" +
        "j09Wpj3Gl464NNQ/gnB0P/2sp11T0BVb2u32zNLJKh0ZP9QxXT3z93UBOeiT9BzRhqFMyl04xpt5rqYD" +
        "UdiL7y+tZDR28INZZ7aYsCs4NkA22Fh6nI3v43Us38+Kroru09ipLE8A5fx3G5LxMwtWJA+zZisrrky8" +
        "6JYEFOULGpFuKrklP2bRyaHePjMeqOzDY5/n5unqk4+EZAPWIM4LFOwDtTD1BWmuDdpP/RjPuPZUhoMS" +
        "W0p/Vv/FuBAnpgVQ9D/kXI3xaAxKgaPp+AzQN50dCosmn643zAGrZTiIDIp1VtXVRFAVinN/mbJkqQJv" +
        "8zM/x0bc6EUNb/K8BP/JJp+x5D13DjtXYUEG8TFHz6YKZe9QzlhK5rZY/FttwqvyKvIKanXEjOf5/azk" +
        "dOGlSN6Z74G4l22tui3y3CM+vmRrlMiBbLkCTuPfw8rS6uziB5No8PYBwovbqNvpm+dGNHySFTvNyJhz" +
        "WmvCVt8FZ+c4tqOmwd/D+fhon0Pg42bu+bkCDQRheAyfARAApNhsGrvrP6Spjk5xizJwd8m0LIlRi0Yb" +
        "MNkqkk70sgbYQMltVAKnUajQPPxXTJb1bqaRvPrwi1z5qT+twvvTNrckHjkdmlUKfrtRCMDeJT7uMK4e" +
        "r3bYEkYpvLsQXSyBxtes9McVYRNqzPzrf4LnH5KaBMNvPVWke7D5iMX1U5tUHKghohUJd62Z5mugc/FD" +
        "lyaBPMDviyuVpHHZhc+vmdwS0m+SC/ZYbAKxU6DauXTdkkk2wk3R0c60bqAnXn2B3caCwjOJCX4IEUYF" +
        "oSqBCa6PmYqREqtU+ch1f4gCcvtw7gvC22C77I7fVWWAEcPMSBm/dFY904VrjKFa/yFZik+36AuVoXtD" +
        "0yP29n6zWlgscQuHEVcTLrIgV+upnJUODL88I+dBtVisoFC2HLz0PNU4NKb4EyqoMcC/ZbjfTIg1bZJ/" +
        "QmcezRZbM1a/onO51SYwDZyXmxRwhGXyW0KOLiMCn2G4aKVJAmuNYl6XrG1cwCqjcHj4MjUwDBcmJ4wF" +
        "BPBVVJse2SVW9eYhGzLN/ICSif1m/MLSUX5QH5IaxM4dTP+N1lAFN0Xz5l06xnsgwmCkx4l054++PLh+" +
        "lONLAfavqnhIWXU49Crn44LVmhVrGU5Fa7RjmiOsX1+qcv5N4Y1N3rPu3XRJcYTwXKjRN6ZD0am/cM/n" +
        "sUnTO4YlMzcAEQEAAYkEWwQYAQgAJgIbAhYhBOtMG/1PBC9t3czskXch9jvTi0eWBQJheAyfBQkFo5qA" +
        "AinBXSAEGQEIAAYFAmF4DJ8ACgkQTrJ9sqO4i4uCCQ//Ug1HJFOguZjWaz0NNYxDSXBsEvwnfG7+d4og" +
        "4pUY53D3NxaUa6BSg62FJtPxuO+7JsfVWPHjAUz5ye4xV+MPnxe7pmmAIc3XBdgy7NjB4EUpoyDihLBM" +
        "q4AkEnYiF8Sb9wCvJW8pjbNj67LOCLPHe8CDeyOQA8NytIIk/aeS4dwnefNRso0COZ0yydYOuqplXA/3" +
        "2e7IyTxsC255nRIq8ikK/bAh5g7vOSPrW+5A4U4aGX3w4G6LnBSG2BDD/96xNZiIY0pKYPd16t3YkdUD" +
        "TW0GYJZXgowsNuDcJwwxDXHdXWZ7oQbeCLAEvUj3FOwFRsRrp4Q31TTN0q+gxtKiA43nAK7EDM78JcYy" +
        "t4m0FS6kcRzr2hO7B7jboiGLcBtGs8CDe2cYYUK3XUehAU2dE9Zve6cXxSUDatLK2/AXJCLenMFi3lWx" +
        "MgDs0Qca4mz786ivoA4ifOG3VynsB+YMZ8bLY3mjD7gYjoU97ZSoiDb6cWIav2FFk69dGAtAvx2UOcUK" +
        "HKaV3Gb8n9QV0kZJZGV0QOw+vMdARIq+xX0SOclBHmnnORArqPHTOpKUOCI0bYZPf8JK/Ah0KKHoKX0d" +
        "OEe1g2bdlg3RtT1baN6guHcAg01NyunS0Adm5AsXG6RuPno7l4H6d+Trv9faI2KLjpl0lA3BtP1g3oKy" +
        "1DP4KeoJEHch9jvTi0eWxrwP/0zlWCYOsNH5Id4SZsPKe8imevCbj3lvboTYPc4u6HvbbwbYqLerzP2a" +
        "jWSCdUAK4CMrAuvFildo4k6COh6VaZdiDOwsKoJfs6Vd5oud5a+jRnv8+oktRBf5OAVc3RLfBG1RC9qI" +
        "891JTOjGrTU7dBJrRjRWdy9YQd/epN2I0RVtUaJlxKELoFj57FPERZgg+yomiheBARK+fLYY/oFTwJK3" +
        "+Kt3rdnBtUeVpEiL6VjU6bqvIpUG+P0u27AspcacgDewg59+thcbY4tnsdo6DSZBQ92bBPVGzpXPEhpQ" +
        "/vZM63CG8qsZfQ1jw82ovmSnkKPLnBQRabFYVl0DCl1uYHg24Up66w6Lj/tT2XbCeBf2n54K9HoUMV9f" +
        "7/pLoTa0dE3UYI1K4GLZdp+yxMveUEjGnh0YOTBmoBtpdy6Udejujil6xbH2gLwbICFm+boKVWwzrYCy" +
        "fl51ASiq5dmqQwd3tPAg9Hc6qtvZ8cswyWyNOQpZo0myvfPaKrHWa9u2GqQmeGBwhckXJxFM/zau0yx6" +
        "NMkSFI49kTglw0A77rcmlJUAQQeoXmTKMl6NM/3AUfvL8Qfu9/74kgoFI9pmQFkyBtcQMCeB2/JQ9K9y" +
        "wPhi/gIebjftfMgKQsTW+/6Nl1yZ8q38y2n1J4p/acVlFc2KPhbmKL4CvcSdlQS4CbvFuQINBGPs+VgB" +
        "EADKbgLL+vAabKV2rGSDgY+IttTAtg9w9Uor1+Q/CIWGxi/JQy7l7XTKjmS0wvdwU+9f/eGsjxigbvAc" +
        "SsV1szyKfVQQFT2m9KhDrBqNCAvQ5Tg6ZQdNe51oHwjiIQ1i7z8QoT22VucdTYqcMLAHe+g0aNqLLSSW" +
        "LAiW4z+nerclinjiTRCw/aWZJR1ozQd2eKwAw6rk19bHcihXo2E0K1EDmdHcNA8ytypxwWWXBftCYRWX" +
        "i5J02GeZazxmx/DULnFgy2J4G0ULTqGWsbf/tCt22jqgyX+vFj/sJPn+l3IJqpyNY5yBG6GcejeP9vRo" +
        "QrapGqHkcx+37f2vjwmpj5548JI52KEC1yZeFwp8HjGLp+zGajpnokrKd4XJHniW9+bPLq7Yp7PNn65M" +
        "aYvZUjv5enKd45fFK6vJ3Ys/fx6PBXKKBs9flRIgdXOKSvtV+bGIG0I/p/JEZ/wPxRgxHPDK5jbcI6KB" +
        "Vm3Uk+CHFC4IBAtzdSh6H4Zfw1EH3dQZMLVBB/Sj34UQhlwAOlAXtZH3vks/KpclWK8gnqz3i8HN0ezv" +
        "cnQlRiRO8IqlN9/PmFqZeNTerklT7Tt0jXqiopLHL0FXR2LsndeORfxDE1rhVOUxloeuIsY8x6gO8h2b" +
        "Gg41YapROjYxZZEcakg9Nch4XAlxeqB4ISttfbiVxeL2DQARAQABiQRbBBgBCAAmAhsCFiEE60wb/U8E" +
        "L23dzOyRdyH2O9OLR5YFAmPs+VgFCQWjmoACKcFdIAQZAQgABgUCY+z5WAAKCRDoiXn7mzCs8kblD/48" +
        "yE3Wpi6Cw8RBzq2uzLdkuqXh691zG6VhHUZQNb85ewGjGDu/D25u2JFrhAcmlzOrxggvL4a8WatPXQaP" +
        "qDZaSh41elM1Ya0C7cNQq7xNVA0pcN5bQ+KXXZMuQaA89BClTSXITz6j4O4pvhAG8y8Q2E9Mv7UYas0O" +
        "hDgzVIry2s1o2Pml1qjlb9jctO9crRUiF6v9Ru9aQkgGHYt4uyP3HzKDfoNuzX/WX3O0Fm8NNpnJk6qZ" +
        "sLKwg7ukUdJOIEIbLLNLU9ZYmys3wNtDKMfm4T79abSNwNIn4dd5hapH9BAuDJnk4WnFOap9AQZPgJX2" +
        "WXKC2DXQZeSX1VXpI3rr7FSbSec8d5bitw7s20XWyQB2+ZoetRxNgR104GIh/LajtatLKFc9NnP9Smhe" +
        "y8nrxVZFx6HuXsnGOPkbjsiFYMsxtPVYnO72nBDTDP4ZejLOaay2KtCb8pJkCH8U0guquDGVd+S02Xx9" +
        "47evyvHqGt5V0yVFPD7uAu7A5QBYXvtctzq93S1jZDIoMP93Oe8VpUrXBBfizzHVxP6VUmxM97IE+gjV" +
        "RqN9PuMrp2D9yEBUGk44fQW5zyuuomYac7Mpx2fnWgGA/Al9ug2uvS4oIzUyLEJxpc6M8RYluacSIjFg" +
        "CigucRsvTBy6lobG1FMvnQyze6+fAeKbbrK85OuA1AkQdyH2O9OLR5bPGRAAmgSihpu4US/JoWnR/aei" +
        "Ff9upobXVDnBnqOAXiMUaFeS+hUuh5EWUhDLIWYvXXhPacvbpUOlxwLsLIdPRQGGSp1/rqhVRnmWsJ34" +
        "DoAKxG7Elq8EArK/pF+v4wSUMegjAPJQevIcLvm83z+jHmbk1AEeioBYTq45RbzlHmyLmGK/zT13KnBU" +
        "WE3sFkECoco+vMli8oPeL+JMfiMgPb2vDs+58YlHq5W26pe08BwGzY5LQM7Jt52oxsqgXEX/N95QqgSc" +
        "sc625wCIE8/Qo5pXT0TKk+5ViFojs2Ei3mgXHBXFgISdAtWBEmqN9TESqPPrHzfnFk9t6mPg1r5Nt37I" +
        "KO7oTzu7/SXrJlXPIQ99Nlq6HO/mMVdYjbWFBPw8+NGVGemQchOODZsksvHJGV4gjMpW1FC37MRNsiai" +
        "1UMraVxzsrCte4/oqpa7bY8VdWw6p5mvfdroLkwHW2cS2lgC8ft7e4npiHXXLAIib+sFHcrIkZu0uJxG" +
        "CJOkUwkaDrAFKWzZYHc2YUrW5XN7CNBo/fe90r1W9/4esn59SM2mTMarrUn1fiExwFiUci4U+3/7U4Ii" +
        "ViNeNoZ2J1+hqxudlx1OT7Ae2Wg4dLASoEHaMKby4+JVVicA8jdlocrCbpEv1hVV47hwiKc+VTQGvCZq" +
        "s8eT+pbnw1Recd13J9Ny7bO5Ag0EZbladgEQAMSm1QPtyjArXdM1i2Y6439Jc/AJy3ykVjxTaDi6n5z7" +
        "lgQipaQBSpWbwun4Op0W5fs1t8rYE2iPA/KKoqVoEA3o3Hts71uNK+VttkGtUneYv6TvGsV1MYt4NJJO" +
        "UQF6yPsVcrXMrtJb0BXefjmWY4sBdMLXdVDcrRIRdv7r0XBevfX+Lng2BN8z/UtwlmEihHoy60ckJJgq" +
        "47pkfFho51+PjwEZJaPtEgRsXn2sgTMNHukGTrV8ub/aKWVNBPF0wYYF5LA2NHgVp148nS11F4OgiNpC" +
        "kAZmJQCPlyp4emYfxkihjh+TZKw6KcrxwOCx7YeceKK6wWvrHHrwjJxl2nhatDIYNIlnVkqTlBp4A9gT" +
        "dCxmciZ1xXb+QllLycBYMWgu2lo1Kk40NOfVljIKLatY88XwmJUySYLGyX5kePI29kc+yVGycYHsSgoO" +
        "lyM/Vw+GXfuj/BRinKItjITxb6YM25wfhgctUer/NAao7dXprFMDUOz6C720dX/f7ISsiqmi7X1U588o" +
        "mNgLvJ/O8gPnyMtk1gWrwhFZDlVYI5AlYxx3MwoHntLZlvm8iEmR+X9LkhIwZcNdvfafIpV+8LlOaIxt" +
        "+uzNzcMsDHCGomUAf/GYXbI8/x1iHoopZIh99UZObfyxyz2SSbVtUEBHXyKXHp0bFWM1Iz2LfQwxeNRR" +
        "ABEBAAGJBHIEGAEKACYWIQTrTBv9TwQvbd3M7JF3IfY704tHlgUCZbladgIbAgUJBaOagAJACRB3IfY7" +
        "04tHlsF0IAQZAQoAHRYhBA8G/4a+6vTnGGbuUjLuU1WmvG5CBQJluVp2AAoJEDLuU1WmvG5CmB4P/1Rn" +
        "XKHryp3UlaOAq/UAF2YKFS9NAggVwH8PhsFc6nZpruc+CFU1s5jwCuW9aiWgQ+TjBFvQ0h/bHLbujlTS" +
        "mfyyyo/Ij+4vSxRzlmUa8lHPqyqv7fIsQ82AAs8WE/mV8Dif24hsxJSZEH130DTkRqtnXS0FB6sOQPGj" +
        "5EKAFt3v0vN/Z1QRX2eLmZc2jO7QfkdRstrvF3borb7xdt26/PM8g8RgYaG+fqIJ/NtGQF0XI+WUxuQ+" +
        "mtRGEyVpL4qnwwnokyxjsMxsJvvGIaPULKR1CahGJD4tAlyE3DvNikMRI2SDojaGyh5cw24mJJVZmx46" +
        "7Q3tE4dwmAu8pCGCldUQBG6eprTL/WauyJcmkJr1qsSK7gyx+Uy8mwXESY/s5bwDkzhlzaJ0WjBxqXfo" +
        "HFIElHJfhLS0efqIr6NFmPUu4cBKJKoZoFBwTPTTEmWz7tE2mDgVO9Z6Q9fq7CwZS6J/GchieQgAy3Rx" +
        "m5BizBZsWisY3BQ4JX1w6wH0Cae4rYCebkutFFWBg7JA3j2nkgfzsD3kYHYf5BllL2yV589dEocNjPio" +
        "s56vPi5kg9UQOFO1SaX4Efu1eArNcNteBxKf5pH8okDcgjqj9yXZRs6fI2Uk9zzz0UL63+iRSqSj8Kv6" +
        "iepLCzOph1DHnY2tFghpSFYqlayhdprMJVk7GmLFoiYP/1nT6wq8k/RDS3/W7HEBJ8Rtxs1vL51nU0e5" +
        "K7jgbUT9kaG2KBmlnRbgkELjvu0lX6zLFiyPcc5JkvE2AyfZ7t5cIfanOS4hc0W9C66RQo2cvUxkn2gt" +
        "CrM7KCTc16Iwe/uMC2RNEneNLiCetwc5DhpjYExR59szzQ9Npx31pefsmkSwKdutEz8W96l29yHYgIDo" +
        "LYW3b6nuBRBfp4nAXQ1gWqfEmFNFlKZBa2pPsKNlFgpchC+EiMQ/db1ElVNyW38K7IOx6hNGpEBJwbPu" +
        "HNef9WU3n2DIIgMBHTHPvbNHiCNTfuOM1+/BMbmK59RmW66TS0UaxZsswHHLZt7vNN7SKzXsveT9+A1d" +
        "6wZlVoy8Y3gykBKnBHGRaGO0zaXczHt4YsUA4L3is6lAjbIopU5M3j2F1RFKRr95+HZT/NXNeGbFvsdK" +
        "mvP4ELtDAuYVMgYR8GqjI5yP/ccVMsi/mhT+cUxO/F7+7nixw1Go637Jqr/NF5kjjrBD8EiGy8QrGm6u" +
        "BR3NGad0BnMWKa2YoYKF1m3Fs/evBkcymR+hSwFzkXm6WSOb8hzJIayFa6kAc7uSKyR5iG00p/neibbq" +
        "M1aUAQDBwV7g9wPmcdRIjJS2MtK1JXHZCR1gVKb+EObct6RJOVw8s58ES5O9wGZmbVtIZ+JHTbuH+tg0" +
        "EoRNcCbzuQINBGd9W+0BEADBFjNINSiiMRO6vCSu0G5SqJu/vjWJ/dhN7Lh791sas64UU/bWDQ0mqDms" +
        "0D/oWjQNgapHRXAexuIynbStlSxXO0QaXEdq50BCVoKXj9Nwx63WWBXaR/cwAaBbKLYGUSsMEzqMXZul" +
        "7VfuOyxGPcgHnz67dYDyUOIdUisFiBUkTwoUNXE4Qc9kA9i2jwBrY1s6+vtMX9J5uMUw78mtBG3U6TDr" +
        "7cgwlKe6nuNbt+EXpRsaKNPq5qC/9HEyRgq9i98Voo5b1gjC4adnYFZ70SKb6PrTkkpf6b0wi4BNJxYz" +
        "UBWzYdw9UKPwB4RM9zM20PSWxMuzBfn4sPN2FC0SjdZGeu92dZ4NcCwNJuPhFq4fz6TD6da2mEE9H0ql" +
        "JIhgaNuTHyI3YXgLk4FH/+GhylO74uMhcMa/A1nCq8Yr+4OscWxbyN6fv8Jsg2y1wQYdnIqsEH1vx99k" +
        "5Xy/nF6rWqQfdy9cUeCD00bzJyFSQQPieiP45asekajwAXph7nRby9rACbvdZUIy+RsRJoFTS+5flChr" +
        "MvofJoOEqJ58NzCNXNSq77yISZZE6aogqgp2hgQY2UFpLoslSUqvFSx6ti8ZViXfZ7e9zKTi4I+/cpQ+" +
        "RuzkBFYBgW7ysKnUWLyopPFE2GLu7E6JTRVTTL0KAiCca6KTv8ZNe6itGuC7WmfKFQARAQABiQRyBBgB" +
        "CgAmFiEE60wb/U8EL23dzOyRdyH2O9OLR5YFAmd9W+0CGwIFCQWjmoACQAkQdyH2O9OLR5bBdCAEGQEK" +
        "AB0WIQQOIlkXQUZw9EQsJQ39UzwHwmRkjwUCZ31b7QAKCRD9UzwHwmRkj6YZD/4h1o52LhFwu7is7fs7" +
        "7Ko5BpBpF1QKV4GRpvYdf7o5Wm9BSvvVQNSZVbs6sPUgWLsFMJBl9E1VQgnOSgMQ2urGB9iIIHAvnTeG" +
        "YwjIlKyZRBzVROn+xY4OfUk0nK/o1jnJCpz+adseMZh9JGV/65GfvdJX54j1L1bf4OWrp6BEA77TDmQZ" +
        "9zqYMeMzlsaiuLxjLRdW4RVInjLYOQdxOY5TXjcJpA2FdzBxrvqDGMtUxTANzkLkzs+XXg/OsRO94SvR" +
        "0NwwaBEzyLs5WFz9KqELMFSgSOM+x40S5nwUGoFwl4/uuCxFGrpgGZVlld888WZwJOJMyb+dfrxEsWjJ" +
        "ui5eVRtfDC68792YuBM+ATK+zo2wJ8X3IK7CEw5cK8HgmAu0avX1sOVEspPd4dJDSfAFU+ghtmufy7As" +
        "7X1uI5IOyxQ1lpDCEqDf6wmkdrCX78tmoo2d98gFlJxKVmRuvvPNdWABXZ/YNW57lix8fWe6vFY2pcyY" +
        "VRXvX/DIcJNiu+uFVC+6ZzTWMZeCo9KEwKlVRg2aDFhwnBO58ahm845/B/7p02NL7SuZPAT8rlLdA7Xp" +
        "fH7KY5Q5eaOVW3gUKOnBQRM2Unea22r15rYsYS+whiqglmh2yejmE2vOVteJ3VJkSeaj3S3GGpHZdelI" +
        "/w6xbihzj67pYAG7PoZoJtav52HYD/91FDIGqsVOnn7IlotzN6c/Z07tJnCPJKSc736L+1iDYyy7tvsl" +
        "UckW0vfOO92a+ikuPQRajlzUAZrWZe+23M+bIX4T8aCi3fGCVWsr5wUK4wiBNQgAr5iQWRg2UjWNLxGu" +
        "Bvp+lk9w8BGp+qZWd/8TOrOHGmXz+N2WZBIrtTNbL0LYMxffBxcQIV+aC8jD8MfEetV9F7SsZo1Wza0w" +
        "cEXyX/xUQ5pr+aksaDtoNYKWwnJtlRqBgb6A8LPeRrzxTZVlHrOMUDHJSKNNSbspyRi8jmhJtfU17uE9" +
        "+rpQkzv29ZRiDi4vtub6RSpcAaw+squMq7fNberxr7SNaWa7dVnJu4XHvAhS68386Ng9vMhzyLE9GLyu" +
        "wJ8FCv0jCiFdRFDayyEYZ0zAZz/gWjhdB8XAGJ5US0sEnD8dqQE4JR5iLzXEZArHyGUDl45/JbxV7O5Z" +
        "5D+SlBef/nHLCY/JBHc3LGGnM0Ht8GNjd+om6kTznz3lZjxQCj0LFHYMeO3ADyk5uj8SKe9yMXHhl25D" +
        "lye1tZalTyosEIdPUZMFqTLSQNh0nW5iJ8QYhO9bSaksUKadhHzVzoFk067OOpZLlt/SO3a9DTgBqJnm" +
        "jZzrnsTJpU2ctkX++wX6M0WSGfkQGJWbuf1tRHdl+IkfIu+kBE+iAhZoMQAysweFp6XgWgagK7kCDQRp" +
        "sHinARAAtf8XGrdD7k8bRRhCCjjJUGkGZdzSZLyQRQtQDGNPofM0LQ9xb03qMXN+qCPgQtNe3FwESEko" +
        "njICP+E9en32IYo9QoV9662h91MsQYpivlm2G/Ink2BxTJpmKwFZQwcoZ4Eq1wP5KWn2VL1qpWnyf/82" +
        "/lPqEnc/xXHtks5oYwNiRf5B/VPz+/IzzYayIxRmxaWtBVT6MAeDkEcZiZCGIXewaV2jC745ST0MsOLt" +
        "78pXFHuV3PlnaU+JzQO9gJFIgoyrXAKKkYAqtYuXUQfIZpsioor/WMrPnJ5v2mizygFHYzxh4ZVqOyeQ" +
        "u30TNlToJ/0As4cXEdBcMsdo4ZWqLRpavoN8k5wxNHiq5Xo7gyVvT4x2pQ4Cdc40NMS9fwx/re9aUMK+" +
        "MkYX0n2nlfgMiyZUaswS0hwVXCWBwqT91qzUh6JStncd6voLsAoKjpnDFelnDTUUOXqV2/CfLeeZSgdO" +
        "F5jejJcqIzFd1mbNUi7QR+/2EBRjTvCruzA6M73SJGcnFciDVO70Z8+bTIqZNObmy2ARm6flKMsgbIN4" +
        "e7QROdPXrEGKxRsLCEMbimGG5DYXNZPxDkt5TpTi61topkkmxKhRIAnUA1nhw+5PaHvGxGwbqjEeRDQJ" +
        "LiAqE3BHh0hDCLqJbTnWqww4zSju/r8ICIOBT7W4sqBH0zVfqscAEQEAAYkEcgQYAQoAJhYhBOtMG/1P" +
        "BC9t3czskXch9jvTi0eWBQJpsHinAhsCBQkFo5qAAkAJEHch9jvTi0eWwXQgBBkBCgAdFiEEuNvpzK8h" +
        "FvhKCEvWHQnAFQBv6rgFAmmweKcACgkQHQnAFQBv6rh54BAAo9VvH6LxBwbzUg1HQSIg/YMel80nMQzA" +
        "I3jfIPRTSC5CHcH0zfZpx6tLjU0eBD8E17jjp7NBE/cMDOGh4ocyyZTvG+rN9jtzjk5Hd+4U+jxXF1Vc" +
        "YhYvKDNK2Y0BnLhcy+krXuOudP+r6CQqCMrMd70s2appU2w3p+p5wsCTSZV7WvxHHe6tSRUgzQz7e5Ca" +
        "pwV0j/SQQYNJuX9konLGT6gs1Due54+UxlBZ6BtfdTgMC7Ln7a7xntGG533oDd8J+LM+26O+Mzu/tFEZ" +
        "ekwQqlewjT2I6N9N0x/5u7cNMonWjiUMZZkEuts2ugjzktRviRvbDvhdIyje6+4uHicTF7pBUuLcRw8t" +
        "6onHrsjddE3I+rWw6jkm+5R5gLiriApKSzpRnSdA94GN3OCpmWjkO/XJTrmKT2/Oj6rrCyxnrfs+AQgf" +
        "oev7f0B3F3UnRDQfYO3WhMYzgZ4CjVSpGyevsq5cAPYXkvylRH15wdJ43EToUwYheg0fvwexH41gkjbA" +
        "+f1+XK1Ll5guspnUhlMTXni+pFTTFlhjWF7lVnjcG8Ye66ymwIlMucShFssWlfCgFWh8lJx0ZYjNLrcY" +
        "m1qGPH3w4c4RUH5EYmXeb5zsREvRMaqEYTeDIWI4xvg/KsI66olxYn9fcwzuQrCmdVrzTn9LJw8C4d6U" +
        "LsuXrfChv0Cc/g//cIc2n6IuudMs7PI2f4YX0aN9HHVc/wDgS13sfJJWuXFwIttUupMiKeiQ7083UKL8" +
        "4/1KhvEVFKQHpYeHS5+LpXH31F+JIVt0lJjhRuU1I5PcRE9WuqacfqMlavkmz7q8WF6CpuGQGcHI4nSR" +
        "fJYcMWHVt8swVPAiiITU+ou2mO2K31aop411RcZ/vFrC5BpPSKJpsD8Gvm80iVwZBeRXrzJW6B/83tnH" +
        "NPsM0fGVojxDgE7iWp+Dv89n8BsQ5jIN8evHHe2I/T6Jd5zik7nfJbkzPCDgRPIQn6JesfpOyn6rUXYK" +
        "07+1t/yLHtMmyZTJBBFLqoJYOE2u6JoDuzCRYlZfj9Gm/uvVts9WcwMs4ymo5ttU2+LXnOwKAVWizRmL" +
        "Lpywk348XAd1dEkQ5Tv4iTSKlyIQpRxKq50mFK31W1CjQgGeM1Ctf3LXScrlVYldo5Wn0PmEfEVDB2E9" +
        "j94jGsB/dBRYWAMZZe1eXX7oAdhQIedWxDYjKzy/ZNTFLqIgwAawvxaKOLqm8pCVCa/Hkd8x7PeL/CD4" +
        "q+XEuhRanIZasbaPwOSz6cWG1532PsdUEJMr93rjh9vvcZ2Aee4BEH9ly+D/qWUJysuljMlpxQ+mG9n0" +
        "EFRbD9Lhk5tL9ArJlsUZ3Wg/a2N+cNFSkXzUmw0Rj/iUmZcSITcM8QOSK6U=";

	/// <summary>
	/// The only worker account name that WorkerFits and the step's worker check accept.
	/// </summary>
	internal const string ServiceUser = "fleet";

	// Markers of the program's output: the program started, and the step's state after it.
	internal const string Mark = "valberix-browser";
	/// <summary>
	/// Program prints this line before anything else, and Outcome takes its presence as proof that
	/// the shell began.
	/// </summary>
	public const string Started = "valberix-browser-started";
	// The step runs as a transient systemd unit of its own and keeps its state and its result in the
	// state folder.
	internal const string StepUnit = "fleet-browser-step";
	/// <summary>
	/// Holds the step script under step/, the result line, the added record and the proof folder.
	/// Program and Step both put $r in front of it.
	/// </summary>
	internal const string Folder = "/var/lib/fleet-browser";
	/// <summary>
	/// The PATH the step exports, so any command it calls by bare name is looked up in these system
	/// folders.
	/// </summary>
	private const string StepPath = "/usr/sbin:/usr/bin:/sbin:/bin";

	// The providers' sites the browser policy blocks, and the ones it still allows.
	internal static readonly IReadOnlyList<string> Sites = new[] { "claude.ai", "claude.com", "chatgpt.com", "auth.openai.com", "x.ai" };
	/// <summary>
	/// These hosts are kept open through URLAllowlist, although the wider domains they belong to
	/// are in Sites.
	/// </summary>
	internal static readonly IReadOnlyList<string> KeySites = new[] { "platform.claude.com", "api.x.ai" };
	// The limits the step's unit runs under.
	internal static readonly IReadOnlyList<string> StepLimits = new[] { "MemoryMax=768M", "Nice=10", "IOSchedulingClass=idle", "RuntimeMaxSec=3600" };

	// The packages the browser parts need.
	public static readonly IReadOnlyList<string> Packages = new[]
	{
		"google-chrome-stable", "xvfb", "xauth", "openbox", "x11vnc", "ffmpeg", "nftables", "fonts-noto-core", "fonts-noto-color-emoji", "libatomic1",
	};

	// Packages a removal leaves installed even when the parts brought them.
	internal static readonly IReadOnlyList<string> KeptPackages = new[] { "libatomic1", "nftables" };

	// Each of the parts by its key and its path.
	public static readonly IReadOnlyDictionary<string, string> Parts = new Dictionary<string, string>(StringComparer.Ordinal)
	{
		["unit"] = UnitPath,
		["dropin"] = DropinPath,
		["default"] = DefaultPath,
		["origin"] = OriginPath,
		["fixed"] = FixedPath,
		["policy"] = PolicyPath,
		["ports"] = PortsPath,
		["table"] = TablePath,
		["source"] = SourcePath,
		["key"] = KeyPath,
	};

	/// <summary>
	/// Rebuilt on each read. WorkFor hashes it, and the install step writes it to PolicyPath.
	/// </summary>
	public static string PolicyText => Text();

	private static string Text()
	{
		// Wraps each item in double quotes with no escaping and joins the items with a comma and a
		// space; an empty list gives [].
		string List(IEnumerable<string> items) => "[" + string.Join(", ", items.Select(i => "\"" + i + "\"")) + "]";
		return "{\"URLBlocklist\": " + List(new[] { "file://*", "chrome://password-manager" }.Concat(Sites)) + ", \"URLAllowlist\": " + List(KeySites) + "}\n";
	}

	/// <summary>The table with no rows: only the closing rule over both port ranges.</summary>
	internal static string EmptyTable => Table([], new Dictionary<string, long>(), null, 0);

	// The port file's text: one row per user with its two ports.
	public static string PortsText(IEnumerable<BrowserPorts> rows) => string.Concat(rows.Select(r => $"{r.User} {BrowserWant.Number(r.Devtools)} {BrowserWant.Number(r.Screen)}\n"));

	/// <summary>The fleet's nftables table for the rows: each row's two ports refuse every account but
	/// root and the broker, answer only from the row's own browser account and accept the rest; new
	/// connections to both ranges outside the rows are refused. Null when a row's user has no known
	/// uid, is not a fleet agent account or has a port outside its range.</summary>
	public static string Table(IReadOnlyList<BrowserPorts> rows, IReadOnlyDictionary<string, long> uids, long? broker, long worker)
	{
		// Formats every port and uid written into the table.
		string N(long value) => BrowserWant.Number(value);
		// The table is declared and then deleted before its new body follows, so the old rules go
		// within the same nft -f run. The declaration keeps the delete from failing when no table
		// exists yet.
		var lines = new List<string>
		{
			TableComment,
			"table inet fleet_browser",
			"delete table inet fleet_browser",
			"table inet fleet_browser {",
			"\tchain out {",
			"\t\ttype filter hook output priority 0; policy accept;",
		};
		// The rows are handled in the order Assign returned them; each row adds four rules.
		foreach (BrowserPorts r in rows)
		{
			// One bad row makes the whole result null, so WorkFor stops rather than load a partial
			// table. The user must have a uid in uids and match the agent pattern, and both ports
			// must lie in their ranges.
			if (!uids.ContainsKey(r.User) || !Regex.IsMatch(r.User, "^fleet-[a-z][a-z0-9-]{1,25}$") || !IsDevtools(r.Devtools) || !IsScreen(r.Screen))
				return null;
			// Root may always connect; the broker is added only when its uid is known.
			var allowed = new List<long> { 0 };
			if (broker is { } bus)
				allowed.Add(bus);
			// Drops the six-character prefix fleet-, so fleet-ab gives ab.
			string id = r.User[6..];
			string then = "fleet-browser-" + id;
			// The browser account name is kept within 32 characters. An id of up to 18 characters
			// keeps fleet-browser- plus the id (14 + 18 = 32); a 26-character id gives fbr- plus
			// the id, 30 characters.
			string owned = then.Length <= 32 ? then : "fbr-" + id;
			string accounts = string.Join(", ", allowed.Select(N));
			// Order matters: nftables applies the first matching verdict. So both reject rules and
			// the drop come before this row's accept, and every row's accept comes before the
			// closing reject.
			lines.Add($"\t\toifname \"lo\" tcp dport {N(r.Devtools)} meta skuid != {{ {accounts} }} reject with tcp reset");
			lines.Add($"\t\toifname \"lo\" tcp dport {N(r.Screen)} meta skuid != {{ {accounts} }} reject with tcp reset");
			// Packets sent over lo from either port by any socket not owned by the row's browser
			// account are dropped, so only that account can answer on them.
			lines.Add($"\t\toifname \"lo\" tcp sport {{ {N(r.Devtools)}, {N(r.Screen)} }} meta skuid != \"{owned}\" drop");
			lines.Add($"\t\toifname \"lo\" tcp dport {{ {N(r.Devtools)}, {N(r.Screen)} }} accept");
		}
		// Matches SYN without ACK, so only new connections to ports that no row accepted get a
		// reset. Packets of flows already under way fall through to the chain's accept policy.
		lines.Add($"\t\toifname \"lo\" tcp flags & (syn | ack) == syn tcp dport {{ {N(ScreenFirst)}-{N(ScreenLast)}, {N(DevtoolsFirst)}-{N(DevtoolsLast)} }} reject with tcp reset");
		// Closes the chain and the table, and ends the text with a newline.
		return string.Join("\n", lines.Append("\t}").Append("}")) + "\n";
	}

	/// <summary>
	/// Inclusive range check, also used by Table and Assign.
	/// </summary>
	internal static bool IsDevtools(long port) => port is >= DevtoolsFirst and <= DevtoolsLast;

	internal static bool IsScreen(long port) => port is >= ScreenFirst and <= ScreenLast;

	/// <summary>The rows still assigned: the current rows whose ports are in range and whose ports
	/// and user appear once, of these the wanted users' rows; then each wanted user without a row
	/// gets the lowest number still free in each range. Ports of rows that are no longer wanted are
	/// not handed out again in the same round.</summary>
	public static IReadOnlyList<BrowserPorts> Assign(IReadOnlyList<BrowserPorts> current, IReadOnlyList<string> wanted)
	{
		// Set used for lookups. The wanted list itself keeps the order in which new rows are
		// handed out.
		var want = new HashSet<string>(wanted, StringComparer.Ordinal);
		var kept = new List<BrowserPorts>();
		// Ports and users of every kept row, whether or not that row is still wanted.
		var devtools = new HashSet<long>();
		var screens = new HashSet<long>();
		var users = new HashSet<string>(StringComparer.Ordinal);
		foreach (BrowserPorts r in current)
		{
			// The first row wins: any later row that reuses a devtools port, a screen port or a
			// user already kept is dropped entirely. Example: rows a 9300 5910, b 9301 5911 and c
			// 9300 5912 keep only a and b.
			if (IsDevtools(r.Devtools) && IsScreen(r.Screen) && !devtools.Contains(r.Devtools) && !screens.Contains(r.Screen) && !users.Contains(r.User))
			{
				kept.Add(r);
				devtools.Add(r.Devtools);
				screens.Add(r.Screen);
				users.Add(r.User);
			}
		}
		// Kept rows of users no longer wanted stay out of the result, but their ports stay in
		// devtools and screens, so they are not reused this round.
		var rows = kept.Where(r => want.Contains(r.User)).ToList();
		// Where is evaluated lazily, so each user is checked against rows as it grows, and a user
		// listed twice gets one row. Continuing the example with wanted b, d: b keeps 9301 5911,
		// and d gets 9302, because a still holds 9300, and 5912, which was freed when c was
		// dropped.
		foreach (string user in wanted.Where(u => rows.All(r => r.User != u)))
		{
			// Null when every port in the range is taken; the cast to int? is what lets
			// FirstOrDefault tell that case apart from port 0.
			int? devtool = Enumerable.Range(DevtoolsFirst, DevtoolsLast - DevtoolsFirst + 1).Where(p => !devtools.Contains(p)).Cast<int?>().FirstOrDefault();
			int? screen = Enumerable.Range(ScreenFirst, ScreenLast - ScreenFirst + 1).Where(p => !screens.Contains(p)).Cast<int?>().FirstOrDefault();
			// Once either range is full, the remaining wanted users get no row, so the result can
			// hold fewer rows than wanted.
			if (devtool is null || screen is null)
				break;
			rows.Add(new BrowserPorts(user, devtool.Value, screen.Value));
			devtools.Add(devtool.Value);
			screens.Add(screen.Value);
		}
		return rows;
	}

	/// <summary>Whether the worker account is the service user with a uid of its own: not root, not
	/// the broker's and not any fleet account's.</summary>
	public static bool WorkerFits(string user, long uid, IReadOnlyDictionary<string, long> uids, long? broker)
	{
		// Comparing a uid with a null broker gives false, so an unknown broker uid does not by
		// itself refuse the worker.
		if (user != ServiceUser || uid == 0 || uid == broker)
			return false;
		// Refuses a worker uid that any account whose name begins with fleet- also has. The
		// install step repeats this check against the machine's own passwd.
		return !uids.Any(u => u.Key.StartsWith("fleet-", StringComparison.Ordinal) && u.Value == uid);
	}

	/// <summary>
	/// Lowercase hex SHA-256 of the UTF-8 text; WorkFor compares these hashes with the ones in
	/// parts.Files.
	/// </summary>
	internal static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

	/// <summary>
	/// \A and \z anchor the whole string: fleet- plus 2 to 26 characters, so 8 to 32 in all, the
	/// same lengths the step's awk check allows.
	/// </summary>
	[GeneratedRegex(@"\Afleet-[a-z][a-z0-9-]{1,25}\z", RegexOptions.CultureInvariant)]
	private static partial Regex AgentUser();

	/// <summary>The accounts of the server's agents that can use both the browser and the shell, each
	/// once, leaving out the server's own user and the broker. Null when the server has not reported
	/// or an agent's account is not known.</summary>
	public static IReadOnlyList<string> Wanted(ServerEntry server, AgentUsers agentUsers, IReadOnlyList<BrowserAgent> agents)
	{
		// Null means the answer is unknown, and WorkFor then decides nothing. An empty list
		// instead means no parts are needed.
		if (server.Reading is not { } entry || agentUsers is null)
			return null;
		var known = new Dictionary<string, BrowserAgent>(StringComparer.Ordinal);
		// The first agent with a given name wins; later duplicates are ignored.
		foreach (BrowserAgent agent in agents)
			known.TryAdd(agent.Name, agent);
		var wanted = new List<string>();
		// Follows the order of server.Agents, so Assign hands out new ports in that order.
		foreach (string name in server.Agents)
		{
			// Agents absent from the list, or lacking either capability, are skipped without
			// making the answer unknown.
			if (!known.TryGetValue(name, out BrowserAgent agent) || !agent.Can.Contains("browser") || !agent.Can.Contains("shell"))
				continue;
			// A capable agent with no users entry makes the whole answer unknown, so parts are
			// never removed on incomplete data.
			if (!agentUsers.Users.TryGetValue(name, out AgentUsers.Entry pair))
				return null;
			string user = pair.User;
			// Skips a missing user, the server's own user, the broker, a user already listed and
			// any name outside the agent pattern.
			if (user is null || user == entry.User || user == Broker || wanted.Contains(user) || !AgentUser().IsMatch(user))
				continue;
			wanted.Add(user);
		}
		return wanted;
	}

	/// <summary>The work a joined Linux server's browser parts call for, or null when it cannot be
	/// chosen now: while a job is open, just after the server was joined, without a current reading
	/// from the server, while agent work runs there, or when the worker account does not fit. A
	/// server that needs no parts has them removed when any are there; otherwise the wanted parts are
	/// put in place unless the machine already reports every one of them as it should be.</summary>
	public static BrowserWork WorkFor(RootServer row, IReadOnlyList<BrowserAgent> agents, IReadOnlyList<BrowserTask> tasks, JoinState join, double time)
	{
		ServerEntry server = row.Entry;
		// Only a joined Linux server that is not the hub and has no open job qualifies; a null
		// Entry also gives null.
		if (server?.Kind != "linux" || !server.Joined || server.Hub || server.Job is { IsOpen: true })
			return null;
		// No decision is made less than 3600 after this same server was joined, counted in the
		// units that time and join.Created share.
		if (join is { Server: var name } && name == server.Name && time - join.Created < 3600)
			return null;
		// Needs a reading that came from the server itself and that IsCurrent at this time.
		if (server.Reading is not { Source: "server" } reading || !reading.IsCurrent(time))
			return null;
		BrowserParts parts = row.Browser;
		// With no state reported yet, nothing is known about the machine's parts.
		if (parts?.State is null)
			return null;
		// A machine that reports the parts as unsupported is left alone.
		if (parts.State == "unsupported")
			return new BrowserWork.Nothing();
		var here = new HashSet<string>(server.Agents, StringComparer.Ordinal);
		// Any task of an agent on this server that is in the working state blocks the decision,
		// unless its Works is explicitly false; a null Works counts as working.
		if (tasks.Any(t => here.Contains(t.Owner) && t.State == "working" && t.Works != false))
			return null;
		IReadOnlyList<string> wanted = Wanted(server, row.Users, agents);
		if (wanted is null)
			return null;
		if (wanted.Count == 0)
		{
			// Only these seven parts count as present here; the default, source and key files are
			// not looked at.
			bool present = new[] { "unit", "dropin", "origin", "fixed", "policy", "ports", "table" }.Any(parts.Files.ContainsKey);
			// Removal is chosen when the machine reports parts as added, any of those files, or
			// any port row; otherwise there is nothing to do.
			return parts.Added || present || parts.Ports is { Count: > 0 } ? new BrowserWork.Remove() : new BrowserWork.Nothing();
		}
		// Maps each login to its uid, despite the name. Entries lacking a login or a uid are left
		// out, and for a repeated login one value wins.
		var ports = new Dictionary<string, long>(StringComparer.Ordinal);
		foreach (AgentUsers.Entry users in row.Users?.Users.Values ?? Enumerable.Empty<AgentUsers.Entry>())
		{
			if (users is { User: { } login, Uid: { } uid })
				ports[login] = uid;
		}
		// Without reported port rows, every wanted user gets a fresh pair from the bottom of each
		// range.
		var rows = Assign(parts.Ports ?? [], wanted);
		// The reading's user is the worker account name and parts.Worker its uid; both must be
		// known and must pass WorkerFits.
		if (reading.User is not { } user || parts.Worker is not { } worker || !WorkerFits(user, worker, ports, parts.Broker))
			return null;
		// Null when an assigned user has no uid, a bad name or a port out of range, which stops
		// the decision.
		string table = Table(rows, ports, parts.Broker, worker);
		if (table is null)
			return null;
		// The uids are narrowed to the users that got a row. The install step checks each of them
		// against the machine's accounts before it writes anything.
		var want = new BrowserWant(rows, table, ports.Where(u => rows.Any(r => r.User == u.Key)).ToDictionary(u => u.Key, u => u.Value, StringComparer.Ordinal), parts.Broker, user, worker);
		// The expected hash of each file the install writes. Source and key are only checked for
		// presence below, since the step writes them only when they are absent.
		var hashes = new Dictionary<string, string>(StringComparer.Ordinal)
		{
			["unit"] = Hash(UnitText),
			["dropin"] = Hash(DropinText),
			["default"] = Hash(DefaultText),
			["origin"] = Hash(OriginText),
			["fixed"] = Hash(FixedText),
			["policy"] = Hash(PolicyText),
			["ports"] = Hash(PortsText(rows)),
			["table"] = Hash(table),
		};
		// Done needs all of these: state ready, nothing missing, the unit active, every hash
		// equal, each row's verified screen port equal to its assigned one, and both repository
		// files present. ProofKept must not be false; a null ProofKept passes.
		bool done = parts.State == "ready" && parts.Missing.Count == 0 && parts.Unit == "active"
			&& hashes.All(e => parts.Files.TryGetValue(e.Key, out string have) && have == e.Value)
			&& rows.All(r => parts.VerifiedScreens.TryGetValue(r.User, out long screen) && screen == r.Screen)
			&& parts.Files.ContainsKey("source") && parts.Files.ContainsKey("key") && parts.ProofKept != false;
		// Anything short of done sends the whole install again. The step's put then leaves files
		// that are already identical untouched.
		return done ? new BrowserWork.Nothing() : new BrowserWork.Install(want);
	}

    /// <summary>
    /// Performs at most one run per call, and returns the memory and the unreached state that the
    /// caller keeps for the next call.
    /// </summary>
    public static async Task<BrowserTurn> TurnAsync(BrowserWork work, BrowserMemory memory, JobTries unreached, bool seenBefore, double now, Func<Task<InstallTarget>> connection, Func<InstallTarget, string, Task<string>> run)
	{
		// With no work, both memory and unreached are kept as they are.
		if (work is null)
			return new BrowserTurn(JobTurn.None, memory, unreached);
		string digest = work.Digest;
		// A null digest clears the memory.
		if (digest is null)
			return new BrowserTurn(JobTurn.None, new BrowserMemory("", 0, 0, ""), unreached);
		// A new digest starts the tries afresh, so a changed want is not held back by the old
		// want's back-off.
		if (memory.Digest != digest)
			memory = new BrowserMemory(digest, 0, 0, "");
		// The first sighting only reports SeenOnly; a run happens on a later call that passes
		// seenBefore.
		if (!seenBefore)
			return new BrowserTurn(JobTurn.SeenOnly, memory, unreached);
		// Waits while either the unreachable back-off or this want's back-off is not yet due. &&
		// binds tighter than ||, so each pair is tested on its own.
		if (unreached is { } gave && !gave.IsDue(now) || memory.Tries is { } given && !given.IsDue(now))
			return new BrowserTurn(JobTurn.SeenOnly, memory, unreached);
		var lines = new List<string>();
		// Stays null unless the machine could not be reached or the shell never began.
		string nothingRan = null;
		try
		{
			// Exceptions from connecting or running land in the catch below and count the same way
			// as NotStarted.
			BrowserOutcome outcome = Outcome(await run(await connection().ConfigureAwait(false), Program(work)).ConfigureAwait(false));
			switch (outcome)
			{
				case BrowserOutcome.StepStarted started:
				    // Records a try of this want at now, together with what the previous step
				    // reported, so the next start waits for this want's back-off.
				    memory = memory.Tried(now, started.Last.Length == 0 ? "started" : "the step before said: " + started.Last);
					lines.Add("a step to " + (work is BrowserWork.Remove ? "remove" : "put in place") + " the parts started" + (started.Last.Length == 0 ? "" : "; the step before it said: " + started.Last));
					break;
				// A step that still runs leaves memory and tries unchanged.
				case BrowserOutcome.StepRuns runs:
					lines.Add("a step still runs" + (runs.Last.Length == 0 ? "" : " (" + runs.Last + ")"));
					break;
				// The shell ran, but no step started: this counts against the want, not against
				// reaching the machine.
				case BrowserOutcome.Failed failed:
				    memory = memory.Tried(now, failed.Said);
					lines.Add("no step started: " + failed.Said);
					break;
				// The program never began, so the failure counts as unreached below.
				case BrowserOutcome.NotStarted not:
					nothingRan = not.Said;
					break;
			}
		}
		catch (Exception e) when (e is not OutOfMemoryException)
		{
			// Every exception except OutOfMemoryException is turned into text and counted as a
			// failure to reach the machine.
			nothingRan = RootJob.Describe(e);
		}
		if (nothingRan is not null)
		{
			// Counts a failure to reach the machine. Once JobTries gives up, the reason is
			// reported, and the machine is left until the app starts again.
			JobTries strikes = JobTries.Failed(unreached, now, nothingRan);
			unreached = strikes;
			if (strikes.GivenUp)
				lines.Add($"nothing ran there in {strikes.Failures} tries ({strikes.Reason}): left until this app starts again");
		}
		else if (memory.Tries is { GivenUp: true })
			lines.Add($"left after {memory.Failures} tries ({memory.Reason}) until the want changes");
		// The lines stay empty when the machine could not be reached and JobTries has not yet
		// given up.
		return new BrowserTurn(new JobTurn(true, lines), memory, unreached);
	}

	/// <summary>The machine-side program: it reports a step that still runs, or writes the step's
	/// script to the state folder and starts it as a transient systemd unit under the step's limits,
	/// and says which with a marker line followed by the previous step's result.</summary>
	public static string Program(BrowserWork work)
	{
		// The quoted value given to $r, which is put in front of every path the shell touches.
		string empty = InstallPlan.Quote("");
		// Each limit becomes a -p option of systemd-run, for example -p MemoryMax=768M.
		string limits = string.Join(" ", StepLimits.Select(l => "-p " + l));
		// The whole step script, quoted as one shell word, which the shell writes out with printf
		// '%s'.
		string program = InstallPlan.Quote(Step(work));
		// The shell prints Started first and exits 1 if it cannot. It reads the first line of the
		// previous result as $l, keeping only lowercase letters, digits, spaces and hyphens. If
		// the step unit is active, it reports running and stops there. A result that still ends in
		// ' running' after its unit has stopped is reported as stopped. Otherwise it writes the
		// script to a temporary file, moves it over run.sh and starts it with systemd-run
		// --no-block, so the call returns at once. On failure it prints the last two lines of
		// systemd-run's output before the failed marker.
		return $"printf '\\n%s\\n' {Started} || exit 1\n" +
			$"umask 022\n" +
			$"r={empty}; d=\"$r{Folder}\"; s=\"$d/step\"; n=\n" +
			$"l=$(head -n 1 \"$d/result\" 2>/dev/null | tr -cd 'a-z0-9 -')\n" +
			$"if systemctl is-active --quiet {StepUnit}.service 2>/dev/null; then echo \"{Mark} running $l\"; exit 0; fi\n" +
			$"case \"$l\" in *' running') l=\"${{l% running}} stopped\";; esac\n" +
			$"if mkdir -p \"$s\" && chmod 755 \"$d\" && chmod 700 \"$s\" && n=$(mktemp \"$s/.run-XXXXXX\") && printf '%s' {program} > \"$n\" && mv -f \"$n\" \"$s/run.sh\"; then\n" +
			$"  if o=$(systemd-run --quiet --collect --no-block --unit={StepUnit} {limits} /bin/sh \"$s/run.sh\" 2>&1); then\n" +
			$"    echo \"{Mark} started $l\"\n" +
			$"  else printf '%s\\n' \"$o\" | tail -n 2; echo \"{Mark} failed $l\"\n" +
			$"  fi\n" +
			$"else [ -z \"$n\" ] || rm -f \"$n\"; echo \"{Mark} failed $l\"\n" +
			$"fi";
	}

	// The script the step's unit runs: it records its result in the state folder, then removes the
	// parts or puts them in place.
	internal static string Step(BrowserWork work)
	{
		// The step's PATH, quoted for the shell.
		string path = InstallPlan.Quote(StepPath);
		string empty = InstallPlan.Quote("");
		// Space-separated package lists, spliced into came's case patterns and the install's apt
		// calls; the spaces around them in ' {asked} ' make each match a whole name.
		string asked = string.Join(" ", Packages);
		string kept = string.Join(" ", KeptPackages);
		// Each result line begins with this digest, or with - when the work has none, so the next
		// Program run shows which want the last step belonged to.
		string digest = InstallPlan.Quote(work.Digest ?? "-");
		// say replaces the result by writing .result and renaming it over result. own changes an
		// owner only when running as root. put writes a command's output to a temporary file, in
		// the target's folder or the given one; when an identical regular file is already there,
		// it keeps that file and only fixes its mode and owner. merge folds lines into the added
		// record, sorted and unique; removal later reads its file, package and requested lines.
		// The last line runs came when a before snapshot is left from an interrupted step, so the
		// packages that step brought are still recorded.
		string header = "set -u\n" +
			"umask 022\n" +
			$"PATH={path}; export PATH; DEBIAN_FRONTEND=noninteractive; export DEBIAN_FRONTEND; LC_ALL=C; export LC_ALL\n" +
			$"r={empty}; v={digest}; d=\"$r{Folder}\"; a=\"$d/added\"; s=\"$d/step\"; w=\n" +
			"say() { printf '%s %s\\n' \"$v\" \"$1\" > \"$d/.result\" && mv -f \"$d/.result\" \"$d/result\"; }\n" +
			"own() { [ \"$(id -u)\" != 0 ] || chown \"${2:-root:root}\" \"$1\"; }\n" +
			"put() {\n" +
			"  p=\"$r$1\"; g=\"${2:-${p%/*}}\"; shift 2; n=\n" +
			"  n=$(mktemp \"$g/.fleet-XXXXXX\") && \"$@\" > \"$n\" && chmod 644 \"$n\" || { [ -z \"$n\" ] || rm -f \"$n\"; return 1; }\n" +
			"  if [ -f \"$p\" ] && [ ! -L \"$p\" ] && cmp -s \"$n\" \"$p\"; then rm -f \"$n\"; chmod 644 \"$p\"; own \"$p\"; return 0; fi\n" +
			"  own \"$n\"; mv -f \"$n\" \"$p\" || { rm -f \"$n\"; return 1; }\n" +
			"}\n" +
			"text() { printf '%s' \"$1\"; }\n" +
			"key() { printf '%s' \"$1\" | base64 -d; }\n" +
			"merge() { { cat \"$a\" 2>/dev/null; cat \"$1\"; } | sort -u > \"$a.new\" && chmod 644 \"$a.new\" && own \"$a.new\" && mv -f \"$a.new\" \"$a\"; }\n" +
			"note() { printf '%s\\n' \"$1\" > \"$s/one\" && merge \"$s/one\"; }\n" +
			// Package states from dpkg-query, for amd64 and architecture-independent packages only.
			"pkgs() { dpkg-query -W -f='${Package}\\t${Architecture}\\t${db:Status-Abbrev}\\n' \"$@\" 2>/dev/null; }\n" +
			"installed() { pkgs \"$@\" | awk -F '\\t' '($2 == \"amd64\" || $2 == \"all\") && $3 ~ /^.i/ {print $1}' | sort -u; }\n" +
			"removable() { pkgs \"$@\" | awk -F '\\t' '($2 == \"amd64\" || $2 == \"all\") && $3 ~ /^i[^nc]/ {print $1}' | sort -u; }\n" +
			"present() { pkgs \"$@\" | awk -F '\\t' '($2 == \"amd64\" || $2 == \"all\") && $3 !~ /^.[nc]/ {print $1}' | sort -u; }\n" +
			// A snapshot of the present packages; a failed or empty one fails.
			"every() {\n" +
			"  pkgs > \"$1.all\" && [ -s \"$1.all\" ] && awk -F '\\t' '($2 == \"amd64\" || $2 == \"all\") && $3 !~ /^.[nc]/ {print $1}' \"$1.all\" | sort -u > \"$1\" && [ -s \"$1\" ]\n" +
			"}\n" +
			// apt-get whose failure on another process's lock is told as apt-busy.
			"ag() {\n" +
			"  o=$(apt-get -q -o Dpkg::Use-Pty=0 \"$@\" 2>&1) && return 0\n" +
			"  case \"$o\" in *'Could not get lock'*|*'is another process using it'*) w=apt-busy;; esac\n" +
			"  return 1\n" +
			"}\n" +
			// The packages a simulated transaction would purge or remove.
			"gone() { apt-get -s \"$@\" 2>/dev/null | awk '$1 == \"Purg\" || $1 == \"Remv\" {sub(/:.*/, \"\", $2); print $2}'; }\n" +
			// The port rows must name fleet accounts with ports in their ranges, each once, and the
			// table's port keywords only ports inside the two ranges.
			"fits() {\n" +
			$"  printf '%s' \"$1\" | awk -v b={Broker} 'BEGIN {{k = 1}}\n" +
			"    {if (NF != 3 || $0 != ($1 \" \" $2 \" \" $3) || $1 !~ /^fleet-[a-z][a-z0-9-]*$/ || length($1) < 8 ||\n" +
			"    length($1) > 32 || $1 == b || $2 !~ /^93[0-9][0-9]$/ || $3 !~ /^59[1-9][0-9]$/ || ($1 in u) ||\n" +
			$"    ($2 in u) || ($3 in u)) k = 0; u[$1] = 1; u[$2] = 1; u[$3] = 1}}\n" +
			"    END {exit !k}' || return 1\n" +
			"  printf '%s' \"$2\" | awk 'function one(t, a, n, lo, hi) {\n" +
			"      sub(/,$/, \"\", t); n = split(t, a, \"-\")\n" +
			"      if (n < 1 || n > 2 || a[1] !~ /^[1-9][0-9]*$/ || a[n] !~ /^[1-9][0-9]*$/) return 0\n" +
			"      lo = a[1] + 0; hi = a[n] + 0\n" +
			$"      return lo <= hi && (lo >= {ScreenFirst} && hi <= {ScreenLast} ||\n" +
			$"        lo >= {DevtoolsFirst} && hi <= {DevtoolsLast})\n" +
			"    }\n" +
			"    BEGIN {k = 1}\n" +
			"    /^#/ {next}\n" +
			$"    {{for (i = 1; i <= NF; i++) if ($i ~ /[ds]port/) {{\n" +
			"      if ($i != \"dport\" && $i != \"sport\") k = 0\n" +
			"      else if ($(i + 1) != \"{\") k = k && one($(i + 1))\n" +
			"      else { for (j = i + 2; j <= NF && $j != \"}\"; j++) k = k && one($j); if (j > NF || j == i + 2) k = 0 }\n" +
			"    }}\n" +
			"    END {exit !k}'\n" +
			"}\n" +
			"came() {\n" +
			"  every \"$s/after\" && { for p in $(comm -13 \"$s/before\" \"$s/after\"); do\n" +
			$"    case ' {kept} ' in *\" $p \"*) continue;; esac\n" +
			"    echo \"package $p\"\n" +
			$"    case ' {asked} ' in *\" $p \"*) echo \"requested $p\";; esac\n" +
			"  done; } > \"$s/new\" && merge \"$s/new\" && rm -f \"$s/before\" \"$s/before.all\" \"$s/after\" \"$s/after.all\" \"$s/new\"\n" +
			"}\n" +
			"chmod 755 \"$d\"\n" +
			"say running\n" +
			"[ ! -s \"$s/before\" ] || came || { say write-failed; exit 0; }\n";
		// Removal empties the port table, then waits for pending provisioning. It removes each
		// browser account's setup, found by group membership or by leftover unit files, and stops
		// the agents' browser user services. It refuses to go on while anything listens in either
		// port range, and only then deletes system files, packages and the state folder's record.
		if (work is BrowserWork.Remove)
		{
			// Gives grep -vxF one -e option per kept package, so neither kept name reaches the
			// removal lists, even when the record names one.
			string excluded = string.Join(" ", KeptPackages.Select(p => "-e " + p));
			// The lock is taken only if its file exists, waiting up to 60 seconds. The reload
			// falls back to nft -f, so the closing reject keeps both ranges shut either way. Each
			// removable requested package is simulated first: t marks that the package itself
			// would go, and o stays set only if everything that would go is in y, the recorded
			// packages that can be removed. Example: if removing ffmpeg would also take a package
			// missing from the record, o is cleared and ffmpeg stays. Autoremove then takes
			// recorded packages only, and the repository files go only when recorded and the
			// browser package is gone.
			return header + $"P=''; T={InstallPlan.Quote(EmptyTable)}\nfits \"$P\" \"$T\" || {{ say ports-refused; exit 0; }}\nif [ -f \"$r{LockPath}\" ]; then\n  command exec 9<\"$r{LockPath}\" && flock -w 60 9 || {{ say lock-busy; exit 0; }}\nfi\nif [ -f \"$r{PortsPath}\" ] || [ -f \"$r{TablePath}\" ]; then\n  put {PortsPath} \"\" text \"$P\" && put {TablePath} \"\" text \"$T\" || {{ say write-failed; exit 0; }}\n  systemctl reload-or-restart fleet-browser-ports.service >/dev/null 2>&1   || nft -f \"$r{TablePath}\" >/dev/null 2>&1 || {{ say table-failed; exit 0; }}\nfi\n" +
				"# Finish pending provisioning before the pass over the system units.\n" +
				"( flock -w 60 8 ) 8>\"$r/run/fleet-browser-install.lock\" || { say lock-busy; exit 0; }\n" +
				"for account in $(getent group fleet-browsers | cut -d: -f4 | tr ',' ' '); do\n" +
				"  case \"$account\" in fleet-browser-*) agent=${account#fleet-browser-};; fbr-*) agent=${account#fbr-};; *) continue;; esac\n" +
				"  \"$r/usr/local/sbin/fleet-agent-user\" \"--remove-browser=fleet-$agent\" || { say remove-failed; exit 0; }\n" +
				"done\n" +
				"for assignment in \"$r\"/etc/systemd/system/fleet-browser@*.service \"$r\"/etc/systemd/system/fleet-vnc@*.service \"$r\"/etc/systemd/system/fleet-browser-downloads@*.* \"$r\"/etc/systemd/system/fleet-browser-uploads@*.* \"$r\"/etc/tmpfiles.d/fleet-browser-*.conf \"$r\"/etc/sudoers.d/fleet-browser-*; do\n" +
				"  [ -f \"$assignment\" ] || continue\n" +
				"  base=${assignment##*/}\n" +
				"  case \"$base\" in *@*.*) agent=${base#*@}; agent=${agent%.*};; fleet-browser-*.conf) agent=${base#fleet-browser-}; agent=${agent%.conf};; *) agent=${base#fleet-browser-};; esac\n" +
				"  \"$r/usr/local/sbin/fleet-agent-user\" \"--remove-browser=fleet-$agent\" || { say remove-failed; exit 0; }\n" +
				"done\n" +
				"for u in $(getent passwd | awk -F: '$1 ~ /^fleet-[a-z][a-z0-9-]*$/ {print $1}'); do\n" +
				"  systemctl is-active --quiet \"user@$(id -u \"$u\").service\" 2>/dev/null || continue\n" +
				"  systemctl --user --machine=\"$u@.host\" stop fleet_browser.service fleet_vnc.service >/dev/null 2>&1\n" +
				"done\n" +
				"ss -Htln > \"$s/listening\" 2>/dev/null || { rm -f \"$s/listening\"; say ss-failed; exit 0; }\n" +
				"l=$(awk '{n = split($4, a, \":\"); p = a[n] + 0}\n" +
				$"  p >= {ScreenFirst} && p <= {ScreenLast} || p >= {DevtoolsFirst} && p <= {DevtoolsLast} {{print p}}'   \"$s/listening\" | sort -nu | head -n 5 | tr '\n' ' '); rm -f \"$s/listening\"\n" +
				"[ -z \"$l\" ] || { say \"units-running ${l% }\"; exit 0; }\n" +
				$"rm -f \"$r{DropinFolder}/zz-fleet-browser-uid.conf\" \"$r/etc/systemd/system/fleet-browser-ports.service.d/uid.conf\" \"$r/etc/systemd/system/fleet-vault.service.d/browser-runtime.conf\" \"$r/etc/tmpfiles.d/fleet-browser.conf\" || {{ say remove-failed; exit 0; }}\n" +
				"for link in bind4 bind6 connect4 connect6; do\n" +
				$"  rm -f \"$r/sys/fs/bpf/valberix-browser/$link\" || {{ say remove-failed; exit 0; }}\n" +
				"done\n" +
				"rmdir \"$r/sys/fs/bpf/valberix-browser\" 2>/dev/null || :\n" +
				"rights=\"$r/etc/sudoers.d/fleet-agents\"\n" +
				"if [ -f \"$rights\" ] && grep -q ' ALL=(%fleet-browsers) NOSETENV: NOPASSWD: .*browser-proof' \"$rights\"; then\n" +
				"  tmp=$(mktemp \"$r/etc/sudoers.d/.browser-XXXXXX\") && sed '/ ALL=(%fleet-browsers) NOSETENV: NOPASSWD: .*browser-proof/d' \"$rights\" > \"$tmp\" && chmod 440 \"$tmp\" && visudo -cqf \"$tmp\" && mv -f \"$tmp\" \"$rights\" || { rm -f \"$tmp\"; say remove-failed; exit 0; }\n" +
				"fi\n" +
				"rm -f \"$r/usr/local/lib/fleet-vault/browser-ports.py\" || { say remove-failed; exit 0; }\n" +
				"rm -f \"$r/usr/local/lib/fleet-browser\" && rm -rf \"$r/usr/local/lib/fleet-browser-releases\" || { say remove-failed; exit 0; }\n" +
				$"rm -f \"$r{DropinPath}\"\n" +
				$"rmdir \"$r{DropinFolder}\" 2>/dev/null\n" +
				"systemctl daemon-reload >/dev/null 2>&1\n" +
				$"systemctl disable --now fleet-browser-ports.service >/dev/null 2>&1\n" +
				$"nft delete table inet fleet_browser >/dev/null 2>&1\n" +
				$"rm -f \"$r{UnitPath}\" \"$r{TablePath}\" \"$r{PortsPath}\" \"$r{OriginPath}\"\n" +
				"systemctl daemon-reload >/dev/null 2>&1\n" +
				"# a record from before keptPackages may name one of them: it stays all the same\n" +
				$"q=$(sed -n 's/^requested //p' \"$a\" 2>/dev/null | grep -vxF {excluded}); k=$(sed -n 's/^package //p' \"$a\" 2>/dev/null | grep -vxF {excluded})\n" +
				$"f=$(sed -n 's/^file //p' \"$a\" 2>/dev/null); e=; c=; y=$([ -z \"$k\" ] || removable $k)\n" +
				"[ -z \"$q\" ] || for p in $(removable $q); do\n" +
				"  x=remove; [ \"$p\" != google-chrome-stable ] || x=purge\n" +
				"  t=; o=1\n" +
				"  for g in $(gone $x \"$p\"); do [ \"$g\" != \"$p\" ] || t=1; printf '%s\\n' \"$y\" | grep -qxF \"$g\" || o=; done\n" +
				"  [ -n \"$t\" ] && [ -n \"$o\" ] || continue\n" +
				"  if [ $x = purge ]; then c=1; else e=\"$e $p\"; fi\n" +
				"done\n" +
				"[ -z \"$c\" ] || ag purge -y google-chrome-stable || { say \"${w:-purge-failed}\"; exit 0; }\n" +
				"[ -z \"$e\" ] || ag remove -y $e || { say \"${w:-remove-failed}\"; exit 0; }\n" +
				"e=; for g in $(gone autoremove); do printf '%s\\n' \"$k\" | grep -qxF \"$g\" && e=\"$e $g\"; done\n" +
				"[ -z \"$e\" ] || ag remove -y $e || { say \"${w:-remove-failed}\"; exit 0; }\n" +
				$"rm -f \"$r{FixedPath}\" \"$r{PolicyPath}\"\n" +
				"if [ -z \"$(present google-chrome-stable)\" ]; then\n" +
				"  for x in $f; do\n" +
				$"    case \"$x\" in {DefaultPath}|{SourcePath}|{KeyPath}) rm -f \"$r$x\";; esac\n" +
				"  done\n" +
				"fi\n" +
				$"rm -rf \"$d/proof\"; rm -f \"$a\" \"$r{LockPath}\"; rmdir \"$r{PortsFolder}\" 2>/dev/null\n" +
				"say ok\n";
		}
		// Work that is neither Remove nor Install only marks the step as running and then ok.
		if (work is not BrowserWork.Install install)
			return header + "say ok\n";
		// The want built by WorkFor: rows, table text, row uids, broker, worker name and worker
		// uid.
		BrowserWant want = install.Want;
		// Empty when no broker uid is known; the step's users check then requires that no
		// fleet-vault account exists at all.
		string broker = want.Broker is { } brokerId ? BrowserWant.Number(brokerId) : "";
		// One 'user uid' line per row. -1 stands for a uid that WorkFor could not supply, and id
		// -u never prints a negative uid, so such a row fails the users check.
		string uids = InstallPlan.Quote(string.Concat(want.Rows.Select(row => row.User + " " + BrowserWant.Number(want.Uids.TryGetValue(row.User, out long uid) ? uid : -1) + "\n")));
		// The worker and users checks run before anything is written and again once the lock is
		// held, so an account that changes during package installation stops the step. worker's
		// awk exits 1 when any fleet account has the worker's uid. Missing packages are installed
		// without removing others and with existing config files kept; came records the new
		// packages even when the install fails. The lock file is readable by the worker's group.
		// The upgrade script comes from the vault's git repository at the revision in
		// release-floor, which must be 40 to 64 hex digits.
		return header + $"P={InstallPlan.Quote(PortsText(want.Rows))}; T={InstallPlan.Quote(want.Table)}\nfits \"$P\" \"$T\" || {{ say ports-refused; exit 0; }}\n" +
			$"b={InstallPlan.Quote(broker)}; u={InstallPlan.Quote(want.Worker)}; i={BrowserWant.Number(want.WorkerId)}\n" +
			"worker() {\n" +
			$"  [ \"$u\" = {ServiceUser} ] && [ \"$i\" != 0 ] && [ \"$i\" != \"$b\" ] || return 1\n" +
			$"  pw=$(getent passwd) && [ -n \"$pw\" ] || return 1\n" +
			$"  printf '%s\\n' \"$pw\" | awk -F: -v i=\"$i\" '$1 ~ /^fleet-[a-z][a-z0-9-]*$/ && $3 == i {{f = 1}} END {{exit f}}'\n" +
			"}\n" +
			"worker || { say worker-refused; exit 0; }\n" +
			$"same() {{ [ \"$(id -u \"$1\" 2>/dev/null)\" = \"$2\" ]; }}\n" +
			"users() {\n" +
			"  c=1\n" +
			$"  printf '%s' {uids} | {{ while read -r x y; do same \"$x\" \"$y\" || exit 1; done; }} || c=\n" +
			$"  {{ same \"$u\" \"$i\" && [ \"$i\" != 0 ]; }} || c=\n" +
			"  if [ -n \"$b\" ]; then same fleet-vault \"$b\" || c=; elif id -u fleet-vault >/dev/null 2>&1; then c=; fi\n" +
			"  [ -n \"$c\" ]\n" +
			"}\n" +
			"users || { say users-changed; exit 0; }\n" +
			$"for x in \"$r/etc/fleet-browser\" \"$r/etc/opt/chrome/policies/managed\" \"$d/proof\" \"$r{DropinFolder}\"; do\n" +
			"  mkdir -p \"$x\" && chmod 755 \"$x\" || { say write-failed; exit 0; }\n" +
			"done\n" +
			$"own \"$d/proof\" \"$u:\" || {{ say write-failed; exit 0; }}\n" +
			"if [ ! -e \"$r/usr/share/keyrings/google-chrome.gpg\" ]; then\n" +
			$"  put {KeyPath} \"\" key {InstallPlan.Quote(KeyData)} && note 'file {KeyPath}' || {{ say write-failed; exit 0; }}\n" +
			"fi\n" +
			"if [ ! -e \"$r/etc/apt/sources.list.d/google-chrome.sources\" ]; then\n" +
			$"  put {SourcePath} \"\" text {InstallPlan.Quote(SourceText)} && note 'file {SourcePath}' || {{ say write-failed; exit 0; }}\n" +
			"fi\n" +
			"x=; [ -e \"$r/etc/default/google-chrome\" ] || x=1\n" +
			$"put {DefaultPath} \"\" text {InstallPlan.Quote(DefaultText)} && {{ [ -z \"$x\" ] || note 'file {DefaultPath}'; }} && put {FixedPath} \"$r{StageFolder}\" text {InstallPlan.Quote(FixedText)} && put {PolicyPath} \"$r{StageFolder}\" text {InstallPlan.Quote(PolicyText)} && put {OriginPath} \"\" text {InstallPlan.Quote(OriginText)} || {{ say write-failed; exit 0; }}\n" +
			$"h=$(installed {asked}); m=\n" +
			$"for p in {asked}; do printf '%s\\n' \"$h\" | grep -qxF \"$p\" || m=\"$m $p\"; done\n" +
			"if [ -n \"$m\" ]; then\n" +
			"  ag update || { say \"${w:-update-failed}\"; exit 0; }\n" +
			"  every \"$s/before\" || { say write-failed; exit 0; }\n" +
			"  z=0; ag install -y --no-install-recommends --no-remove -o Dpkg::Options::=--force-confdef -o Dpkg::Options::=--force-confold $m || z=1\n" +
			"  came || { say write-failed; exit 0; }\n" +
			"  [ \"$z\" = 0 ] || { say \"${w:-install-failed}\"; exit 0; }\n" +
			"  apt-get clean >/dev/null 2>&1\n" +
			"fi\n" +
			$"[ -f \"$r{LockPath}\" ] || ( umask 077 && : > \"$r{LockPath}\" ) || {{ say write-failed; exit 0; }}\n" +
			$"own \"$r{LockPath}\" \"root:$(id -gn \"$u\")\" && chmod 640 \"$r{LockPath}\" || {{ say write-failed; exit 0; }}\n" +
			$"command exec 9<\"$r{LockPath}\" && flock -w 60 9 || {{ say lock-busy; exit 0; }}\n" +
			"users || { say users-changed; exit 0; }\n" +
			"worker || { say worker-refused; exit 0; }\n" +
			$"put {PortsPath} \"\" text \"$P\" && put {TablePath} \"\" text \"$T\" && put {UnitPath} \"\" text {InstallPlan.Quote(UnitText)} && put {DropinPath} \"\" text {InstallPlan.Quote(DropinText)} || {{ say write-failed; exit 0; }}\n" +
			"systemctl daemon-reload >/dev/null 2>&1 || { say table-failed; exit 0; }\n" +
			"vlib=\"$r/usr/local/lib/fleet-vault\"\n" +
			"rev=$(cat \"$vlib/release-floor\") && printf '%s' \"$rev\" | grep -qxE '[0-9a-f]{40,64}' || { say write-failed; exit 0; }\n" +
			"ops=\"$s/browser-upgrade\"\n" +
			"env -i PATH=\"$PATH\" GIT_CONFIG_GLOBAL=/dev/null GIT_CONFIG_NOSYSTEM=1 GIT_NO_REPLACE_OBJECTS=1 git -C \"$vlib/source.git\" cat-file blob \"$rev:host/ops-root\" > \"$ops\" && python3 -IS \"$ops\" --browser-upgrade || { say write-failed; exit 0; }\n" +
			"while read -r agent port screen; do\n" +
			"  [ \"$port\" = step ] || \"$r/usr/local/sbin/fleet-agent-user\" \"--browser=$agent\" || { say write-failed; exit 0; }\n" +
			"done < \"$r/etc/fleet-browser/ports\"\n" +
			"systemctl enable fleet-browser-ports.service >/dev/null 2>&1 && systemctl reload-or-restart fleet-browser-ports.service >/dev/null 2>&1 || { say table-failed; exit 0; }\n" +
			"say ok\n";
	}

	/// <summary>What the program's output says: a step started or still runs, the program did not
	/// start, or it started and no step started, with the last lines it wrote.</summary>
	public static BrowserOutcome Outcome(string output)
	{
		// Splits the program's output into lines.
		IReadOnlyList<string> lines = RootJob.Lines(output);
		// With the Started line taken out, a difference in count tells whether the shell began.
		var body = lines.Where(l => l != Started).ToList();
		// The last marker line wins, since only the final state the shell printed counts.
		string last = body.FindLast(l => l.StartsWith("valberix-browser ", StringComparison.Ordinal));
		if (last is null)
		{
			// With no marker, the last non-empty line, cut to 200 characters, tells what happened,
			// or 'nothing' when there is none.
			string end = body.FindLast(l => l.Length > 0);
			string said = end is null ? "nothing" : RootJob.Prefix(end, 200);
			// Started was seen but no marker followed, so the shell began and ended early, which
			// counts as Failed; otherwise the program never began.
			return body.Count != lines.Count
				? new BrowserOutcome.Failed("the program started and did not end: " + said)
				: new BrowserOutcome.NotStarted("the program did not start: " + said);
		}
		// Example: 'valberix-browser started D ok' gives the words started, D and ok, and rest
		// becomes 'D ok', the previous result's digest and state.
		var words = last.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).ToList();
		string rest = string.Join(" ", words.Skip(1));
		// Any other state, which Program writes as failed, falls through to the Failed result
		// below.
		switch (words.FirstOrDefault())
		{
			case "started":
				return new BrowserOutcome.StepStarted(rest);
			case "running":
				return new BrowserOutcome.StepRuns(rest);
		}
		// Joins up to two non-empty lines printed before the marker, which Program takes from
		// systemd-run's output when it fails, and cuts them to 300 characters.
		string before = string.Join(" ", body.TakeWhile(l => l != last).Where(l => l.Length > 0).TakeLast(2));
		return new BrowserOutcome.Failed("no step started" + (before.Length == 0 ? "" : ": " + RootJob.Prefix(before, 300)));
	}
}
