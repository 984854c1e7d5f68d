/*
 * Switches the toolbars of the Quick toolbar file in Rhino on and off, and keeps the chosen state.
 * QuickBars builds a cached list of bars, each with a GUID derived from its name, then finds or
 * opens the .rui file. It switches each bar through a tab panel container reached by reflection in
 * QuickContainers, or through the plain ToolbarGroup when no container is found. QuickToolbarState
 * holds the saved On/Off lists of group names, and Apply saves that state before it touches the
 * file, so a choice is kept even when the file cannot be opened. QuickToolbarCommand runs the same
 * Apply path from command-line toggles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Obvitix.Tools.Rhino
{
		/// <summary>
		/// Quick.rui に載せるツールバーの一覧と、その表示切り替え。
		/// </summary>
		public static class QuickBars
		{
				/// <summary>Quick.rui の固定 GUID</summary>
				static readonly Guid FileId = new Guid("8b9540be-2e01-5f5e-9649-0bb3f454ab97");

				/// <summary>表示のオン/オフを切り替えるバー。</summary>
				public sealed class Bar
				{
						/// <summary>
						/// Toolbar group name, used for lookup by name and as the entry stored in
						/// the On/Off lists.
						/// </summary>
						public string Group;
						/// <summary>
						/// GUID from GroupId, tried before the name when looking up containers and
						/// groups.
						/// </summary>
						public Guid Id;
						/// <summary>旧名。旧名で保存された表示状態も引き継ぐ</summary>
						public string Was;
						/// <summary>
						/// Name of this bar's toggle option in QuickToolbarCommand.
						/// </summary>
						public string Option;
						/// <summary>
						/// A delegate, so the label is computed each time it is read rather than
						/// once when the list is built.
						/// </summary>
						public Func<string> Text;
						/// <summary>
						/// State used when nothing is saved, and by Defaults and Reset; of the bars
						/// built in Make, only the tabs bar sets it.
						/// </summary>
						public bool Default;
				}

				/// <summary>
				/// Filled on the first read of All and then reused. The order is tabs bar, all bar,
				/// then one bar per catalog group; ToolbarPage relies on this order through its
				/// parallel arrays and its caption at index 2.
				/// </summary>
				static Bar[] bars;
				public static Bar[] All => bars ?? (bars = Make());

				static Bar[] Make()
				{
						var list = new List<Bar>
						{
								new Bar { Group = "(Quick)", Id = GroupId("Quick"), Option = "Tabs", Text = () => T("タブ（全ジャンルを1つのパネルに）", "Tabs (every genre in one panel)"), Default = true },
								new Bar { Group = "(Quick) All", Id = GroupId("Quick All"), Option = "All", Text = () => T("全部（全コマンドを1本のバーに）", "All (every command in one bar)") }
						};
						// Id uses Key when present, so the GUID stays the same if En changes. Was
						// keeps "(Quick) " + Key when Key differs from En. Option joins the
						// capitalised words of En, so "Curve & Surface" becomes "CurveSurface".
						foreach (var g in QuickCatalog.Groups)
								list.Add(new Bar {
										Group = "(Quick) " + g.En,
										Id = GroupId("Quick " + (g.Key ?? g.En)),
										Was = g.Key != null && g.Key != g.En ? "(Quick) " + g.Key : null,
										Option = Token(g.En),
										Text = () => Lang.T(g.Ja, g.En)
								});
						return list.ToArray();
				}

				/// <summary>グループ名から決まる固定 GUID。</summary>
				static Guid GroupId(string key) => RuiGuid("group/" + key);

				/// <summary>
				/// Name-based UUID: SHA-1 of the UTF-8 prefixed name, first 16 bytes, version
				/// nibble 5 and variant bits 10.
				/// </summary>
				static Guid RuiGuid(string name)
				{
						using (var sha = System.Security.Cryptography.SHA1.Create())
						{
								var b = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("obvitix.quick.rui/" + name));
								b[6] = (byte)((b[6] & 0x0f) | 0x50);  // version 5
								b[8] = (byte)((b[8] & 0x3f) | 0x80);  // RFC 4122 variant
								var hex = string.Concat(b.Take(16).Select(c => c.ToString("x2")));
								// The GUID is built from the hex text rather than from the byte
								// array because Guid(byte[]) reads its first three fields
								// little-endian and would reorder the bytes.
								return new Guid($"{hex.Substring(0, 8)}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}-{hex.Substring(16, 4)}-{hex.Substring(20, 12)}");
						}
				}

				/// <summary>語の頭を大文字にしてつなぐ（CommandLineOption のトークン）</summary>
				static string Token(string en) =>
						string.Concat(en.Split(new[] { ' ', '&', '-', ',' }, StringSplitOptions.RemoveEmptyEntries)
								.Select(w => char.ToUpperInvariant(w[0]) + w.Substring(1)));

				/// <summary>Quick のツールバーファイル。open なら開かれていないとき DLL の隣の .rui を開く</summary>
				public static ToolbarFile File(bool open)
				{
						// Looks first for an open file with FileId, then by the name "Quick", then
						// for a file holding the main bar. Only when open is true does it fall
						// back to disk. Any exception is logged and returns null.
						try
						{
								var files = RhinoApp.ToolbarFiles;

								// guid が一致するものをまず探す
								foreach (var f in files)
								{
										if (f != null && f.Id == FileId)
												return f;
								}

								// 開いているファイルを名前でも探す
								var byName = files.FindByName("Quick", true);
								if (byName != null) return byName;

								// 開いているファイルからメインバーを持つものを探す
								foreach (var f in files)
								{
										// All[0] is the tabs bar, so this matches a file that was
										// renamed or has a different GUID.
										if (f != null && (f.GetGroup("(Quick)") != null || ById(f, All[0].Id) != null))
												return f;
								}
								if (!open) return null;

								// DLL と同じ名前の .rui、無ければ Quick.rui
								var rui = typeof(QuickBars).Assembly.Location;
								var dir = System.IO.Path.GetDirectoryName(rui) ?? "";
								// For example, an assembly Foo.rhp leads to Foo.rui in the same
								// folder, and then to Quick.rui there.
								var path = System.IO.Path.Combine(dir, System.IO.Path.GetFileNameWithoutExtension(rui) + ".rui");
								if (!System.IO.File.Exists(path)) path = System.IO.Path.Combine(dir, "Quick.rui");
								if (!System.IO.File.Exists(path)) return null;

								// A freshly opened file takes on the saved state for every bar
								// through Set.
								var opened = files.Open(path);
								// 開いたら保存済みの表示状態を反映する
								if (opened != null)
										foreach (var b in All)
												Set(opened, b, QuickToolbarState.Current.Shows(b));
								return opened;
						}
						catch (Exception ex)
						{
								RhinoApp.WriteLine("QuickToolbar: " + ex.Message);
								return null;
						}
				}

				/// <summary>Quick.rui に記録されたグループ名と GUID の表（ファイルの更新時刻で読み直す）</summary>
				static Dictionary<string, Guid> groups = new Dictionary<string, Guid>();
				/// <summary>
				/// The path and last write time of the file the groups map was read from; a change
				/// in either triggers a reload.
				/// </summary>
				static string groupsPath;
				static DateTime groupsTime;

				/// <summary>Quick.rui の記録からグループの GUID を読む</summary>
				static Dictionary<string, Guid> Groups(ToolbarFile f)
				{
						// Reads each tool_bar_group element, taking its name from text/locale_1033
						// and its guid attribute. For a duplicate name the later entry wins. With
						// no path or no file, or after a logged error, the previous map is
						// returned with the known bars filled in.
						try
						{
								var path = f?.Path;
								if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return WithBars(groups);
								var at = System.IO.File.GetLastWriteTimeUtc(path);
								// Nothing changed on disk, so the cached map, already passed
								// through WithBars, is returned.
								if (path == groupsPath && at == groupsTime) return groups;
								var m = new Dictionary<string, Guid>();
								foreach (var x in System.Xml.Linq.XDocument.Load(path).Descendants("tool_bar_group"))
								{
										var n = x.Element("text")?.Element("locale_1033")?.Value?.Trim();
										if (!string.IsNullOrEmpty(n) && Guid.TryParse((string)x.Attribute("guid"), out var id)) m[n] = id;
								}
								groups = WithBars(m);
								groupsPath = path;
								groupsTime = at;
						}
						catch (Exception ex)
						{
								RhinoApp.WriteLine("QuickToolbar: " + ex.Message);
						}
						return WithBars(groups);
				}

				/// <summary>記録に無い既知バーは、その GUID が使われていなければ自分の GUID で補う</summary>
				static Dictionary<string, Guid> WithBars(Dictionary<string, Guid> d)
				{
						// Fills the dictionary in place. A known bar missing from the record gets
						// its own Id only if no recorded group already uses that GUID, so one GUID
						// is never given to two names.
						var used = new HashSet<Guid>(d.Values);
						foreach (var b in All)
								if (!d.ContainsKey(b.Group) && !used.Contains(b.Id)) d[b.Group] = b.Id;
						return d;
				}

				/// <summary>バーを表示しているタブパネルのコンテナ。記録の guid で引く。</summary>
				static object Container(ToolbarFile f, Bar b)
				{
						// Null when reflection is not available; callers then fall back to the
						// ToolbarGroup.
						if (f == null || !QuickContainers.Ready) return null;
						var named = Groups(f);
						// Uses the bar's own Id if the record contains it, otherwise the GUID
						// recorded for its group name, otherwise its own Id anyway. For example,
						// if the record has "(Quick) Meshes" with another GUID, that GUID is used.
						var id = named.ContainsValue(b.Id) ? b.Id : named.TryGetValue(b.Group, out Guid g) ? g : b.Id;

						// Tidy acts only on its first call for each file id.
						QuickContainers.Tidy(f.Id, named);

						return QuickContainers.For(f.Id, id, b.Group);
				}

				/// <summary>guid で引き、無ければ名前で引く</summary>
				static ToolbarGroup Group(ToolbarFile f, Bar b)
				{
						if (f == null) return null;
						var g = ById(f, b.Id);
						return g != null ? g : f.GetGroup(b.Group);
				}

				/// <summary>表示中か。バーが見つからなければ null。</summary>
				public static bool? Shown(ToolbarFile f, Bar b)
				{
						// Container visibility takes priority over group visibility. Null, when
						// neither is found or anything throws, lets callers fall back to the saved
						// state.
						try
						{
								var c = Container(f, b);
								if (c != null) return QuickContainers.Visible(c);
								var g = Group(f, b);
								return g != null ? (bool?)g.Visible : null;
						}
						catch { return null; }
				}

				/// <summary>
				/// Linear scan by index.
				/// </summary>
				static ToolbarGroup ById(ToolbarFile f, Guid id)
				{
						for (int i = 0; i < f.GroupCount; i++)
						{
								var g = f.GetGroup(i);
								if (g != null && g.Id == id) return g;
						}
						return null;
				}

				/// <summary>ツールバー表示を切り替える。バーが見つかれば true。</summary>
				public static bool Set(ToolbarFile f, Bar b, bool on)
				{
						// Visibility is changed only when it differs, which avoids needless layout
						// recalculation. A bar that is found returns true even when nothing
						// changed.
						try
						{
								var c = Container(f, b);
								if (c != null)
								{
										if (QuickContainers.Visible(c) != on) QuickContainers.Show(c, on);
										return true;
								}

								var g = Group(f, b);
								if (g == null) return false;
								if (g.Visible != on) g.Visible = on;
								return true;
						}
						catch (Exception ex)
						{
								RhinoApp.WriteLine("QuickToolbar: " + ex.Message);
								return false;
						}
				}

				/// <summary>表示を切り替え、保存までする（コマンドと設定画面が使う）</summary>
				public static void Apply(Bar b, bool on)
				{
						// The state is saved first. File(true) may then open the file and already
						// apply every saved state, which makes the Set that follows a no-op.
						var s = QuickToolbarState.Current;
						s.Put(b, on);
						s.Save();

						var f = File(true);
						if (f == null)
						{
								RhinoApp.WriteLine(T("QuickToolbar: Quick.rui が開いていない", "QuickToolbar: Quick.rui is not open"));
								return;
						}
						if (!Set(f, b, on))
								RhinoApp.WriteLine(string.Format(T("QuickToolbar: ツールバー {0} が Quick.rui にない", "QuickToolbar: no toolbar {0} in Quick.rui"), b.Group));
				}

				static string T(string ja, string en) => Lang.T(ja, en);
		}

		/// <summary>
		/// Rhino のタブパネルコレクションへのリフレクション接続。
		/// </summary>
		static class QuickContainers
		{
				/// <summary>
				/// Internal Rhino types need non-public and static members as well.
				/// </summary>
				const System.Reflection.BindingFlags BF =
								System.Reflection.BindingFlags.Public
								| System.Reflection.BindingFlags.NonPublic
								| System.Reflection.BindingFlags.Instance
								| System.Reflection.BindingFlags.Static;

				/// <summary>
				/// The lookup runs only once; a failed attempt, for example one made before
				/// Rhino.UI is loaded, is not retried.
				/// </summary>
				static bool tried;
				static bool ready;
				static System.Reflection.PropertyInfo pAll, pName, pFile, pGroup, pVisible;
				static System.Reflection.MethodInfo mState, mShow, mLayout, mRemove, mInUse;

				public static bool Ready
				{
						get
						{
								if (tried) return ready;
								tried = true;
								try
								{
										var a = System.AppDomain.CurrentDomain.GetAssemblies()
												.FirstOrDefault(x => x.GetName().Name == "Rhino.UI");
										var t = a?.GetType("Rhino.UI.Internal.TabPanels.TabPanelCollections");
										var c = a?.GetType("Rhino.UI.Internal.TabPanels.TabPanelCollection");
										var s = a?.GetType("Rhino.UI.Internal.TabPanels.TabPanelCollectionState");
										var r = a?.GetType("Rhino.UI.Internal.TabPanels.TabPanelDockBars");
										// Only the three collection types are required; a missing
										// dock-bars type just leaves mLayout null.
										if (t == null || c == null || s == null) return false;
										pAll = t.GetProperty("Collections", BF);
										pName = c.GetProperty("Name", BF);
										pFile = c.GetProperty("SourceToolBarGroupFile", BF);
										pGroup = c.GetProperty("SourceToolBarGroup", BF);
										pVisible = s.GetProperty("IsVisible", BF);
										mState = c.GetMethod("State", BF, null, new[] { typeof(RhinoDoc) }, null);
										mShow = c.GetMethod("Show", BF, null, new[] { typeof(RhinoDoc), typeof(bool) }, null);
										mLayout = r?.GetMethod("RecalculateRhinoLayout", BF, null, new[] { typeof(RhinoDoc) }, null);
										// Remove と NameInUse は無くてもよい。呼び出し側で省略する。
										mRemove = t.GetMethod("Remove", BF, null, new[] { c }, null);
										mInUse = t.GetMethod("NameInUse", BF, null, new[] { c, typeof(string) }, null);
										// Remove, NameInUse and RecalculateRhinoLayout are
										// optional, so they are not part of Ready.
										ready = pAll != null && pName != null && pFile != null && pGroup != null && pVisible != null
												&& mState != null && mShow != null;
								}
								catch { ready = false; }
								return ready;
						}
				}

				/// <summary>このファイルのコレクション（キー順）</summary>
				static List<KeyValuePair<uint, object>> Of(Guid file)
				{
						// Keeps entries with a uint key and a non-null value whose source file
						// GUID matches, sorted by key so that ties in For resolve to the lowest
						// key.
						var all = new List<KeyValuePair<uint, object>>();
						if (pAll.GetValue(null) is System.Collections.IDictionary dict)
						foreach (System.Collections.DictionaryEntry e in dict)
						{
								if (e.Value == null) continue;
								if (!(e.Key is uint k)) continue;
								if ((Guid)pFile.GetValue(e.Value) == file)
										all.Add(new KeyValuePair<uint, object>(k, e.Value));
						}
						all.Sort((x, y) => x.Key.CompareTo(y.Key));
						return all;
				}

				static string Name(object c) => pName.GetValue(c) as string ?? "";
				static Guid Group(object c) => (Guid)pGroup.GetValue(c);

				/// <summary>表示中か。状態が取れなければ見えないものとして扱う</summary>
				public static bool Visible(object c)
				{
						// Reads the state for the active document; a null state or a non-bool
						// value counts as hidden.
						var s = mState.Invoke(c, new object[] { RhinoDoc.ActiveDoc });
						return s != null && pVisible.GetValue(s) is bool v && v;
				}

				/// <summary>表示・非表示を切り替え、状態変化時はレイアウトを再計算する</summary>
				public static void Show(object c, bool on)
				{
						var d = RhinoDoc.ActiveDoc;
						// Layout is recalculated only when Show reports a change and a document
						// exists.
						var r = mShow.Invoke(c, new object[] { d, on }) is bool b && b;
						if (r && d != null) mLayout?.Invoke(null, new object[] { d });
				}

				/// <summary>guid で引き、表示中のもの、次に名前の一致するものを優先する。</summary>
				public static object For(Guid file, Guid group, string name)
				{
						// Among containers with this group GUID, the visible one comes first, then
						// one whose name matches, then the lowest key. Null if none exists.
						var matches = Of(file).Where(e => Group(e.Value) == group).Select(e => e.Value).ToList();
						return matches.FirstOrDefault(Visible)
								?? matches.FirstOrDefault(c => Name(c) == name)
								?? matches.FirstOrDefault();
				}

				/// <summary>
				/// File ids already tidied; since Add marks the file first, a Tidy that throws
				/// partway is not repeated.
				/// </summary>
				static readonly HashSet<Guid> tidied = new HashSet<Guid>();

				/// <summary>既知バーに対応しない非表示のコンテナを取り除き、残るコンテナの名前をそろえる。
				/// ファイルごとに 1 回だけ行う。</summary>
				public static void Tidy(Guid file, Dictionary<string, Guid> map)
				{
						if (!tidied.Add(file)) return;
						try
						{
								// Each container matched to a map entry, together with the name it
								// should carry; if two entries resolve to the same container, the
								// later one wins.
								var keep = new Dictionary<object, string>();
								foreach (var kv in map)
								{
										var c = For(file, kv.Value, kv.Key);
										if (c != null) keep[c] = kv.Key;
								}

								// Visible containers are never removed, even if they match no
								// known bar.
								if (mRemove != null)
										foreach (var kv in Of(file))
										{
												if (keep.ContainsKey(kv.Value)) continue;
												if (Visible(kv.Value)) continue;
												mRemove.Invoke(null, new object[] { kv.Value });
										}

								// 名前が他で使われていれば変えない
								foreach (var k2 in keep)
								{
										if (Name(k2.Key) == k2.Value) continue;
										if (mInUse != null && mInUse.Invoke(null, new object[] { k2.Key, k2.Value }) is bool taken && taken) continue;
										pName.SetValue(k2.Key, k2.Value);
								}
						}
						catch (Exception ex)
						{
								RhinoApp.WriteLine("QuickToolbar: " + ex.Message);
						}
				}
		}

		/// <summary>
		/// 保存する表示状態。コマンドと設定画面が使う。
		/// </summary>
		public sealed class QuickToolbarState
		{
				/// <summary>
				/// Key under which Store loads and saves this state.
				/// </summary>
				const string File = "quicktoolbar";

				/// <summary>表示するバー／表示しないバーのグループ名。</summary>
				public List<string> On { get; set; } = new List<string>();
				/// <summary>
				/// Shows counts a bar as on when its group or old name is in On, or when it is a
				/// Default bar not listed in Off. Off therefore matters only for Default bars.
				/// </summary>
				public List<string> Off { get; set; } = new List<string>();

				static QuickToolbarState current;
				/// <summary>
				/// Loaded once and cached; Put and Save act on this one instance.
				/// </summary>
				public static QuickToolbarState Current => current ?? (current = Store.Load<QuickToolbarState>(File));

				/// <summary>保存された表示状態。旧名で保存されたものも見る。</summary>
				public bool Shows(QuickBars.Bar b) =>
						On.Contains(b.Group) || (b.Was != null && On.Contains(b.Was)) || b.Default && !Off.Contains(b.Group);

				/// <summary>
				/// Lists are replaced when null, since loaded data may leave them null. The group
				/// and the old name are removed from both lists, so each bar has one entry and the
				/// old name can no longer override it.
				/// </summary>
				public void Put(QuickBars.Bar b, bool on)
				{
						On = On ?? new List<string>();
						Off = Off ?? new List<string>();
						On.Remove(b.Group); Off.Remove(b.Group);
						if (b.Was != null) { On.Remove(b.Was); Off.Remove(b.Was); }
						(on ? On : Off).Add(b.Group);
				}

				public void Save() => Store.Save(File, this);
		}

		/// <summary>
		/// Quick.rui のツールバー表示を切り替えるコマンド。
		/// </summary>
		[System.Runtime.InteropServices.Guid("db87e90e-b04b-4866-ad7e-f9aed174a91b")]
		public sealed class QuickToolbarCommand : Command
		{
				public override string EnglishName => "QuickToolbar";

				protected override Result RunCommand(RhinoDoc doc, RunMode mode)
				{
						// In interactive runs the command only opens the settings window.
						if (mode == RunMode.Interactive)
						{
								// 対話実行では設定画面のツールバー節を開いて終える
								Obvitix.Tools.Rhino.QuickSettingsWindow.Open("Toolbar");
								return Result.Success;
						}
						var bars = QuickBars.All;
						var file = QuickBars.File(true);
						// Each pass rebuilds the prompt from live state. Picking an option applies
						// it and loops again, and the file is looked up again without opening it.
						// Cancel returns Cancel; Enter or any other result ends with Success.
						while (true)
						{
								var go = new GetOption();
								go.SetCommandPrompt(T("表示するツールバー (Enter で終了)", "Toolbars to show (Enter ends)"));
								go.AcceptNothing(true);

								// バーごとに現在の表示から始める。分からなければ保存された状態。
								var toggles = new OptionToggle[bars.Length];
								var indices = new int[bars.Length];
								for (int i = 0; i < bars.Length; i++)
								{
										// Uses live visibility, or the saved state when the bar is
										// not found.
										bool start = QuickBars.Shown(file, bars[i]) ?? QuickToolbarState.Current.Shows(bars[i]);
										toggles[i] = new OptionToggle(start, "Off", "On");
										indices[i] = go.AddOptionToggle(bars[i].Option, ref toggles[i]);
								}
								var defaults = go.AddOption("Defaults");

								var res = go.Get();
								if (res == GetResult.Cancel) return Result.Cancel;
								if (res != GetResult.Option) break;

								var opt = go.Option();
								if (opt == null) break;
								if (opt.Index == defaults)
								{
										foreach (var b in bars) QuickBars.Apply(b, b.Default);
								}
								else
								{
										// Maps the option index back to the bar through the
										// indices recorded when the toggles were added.
										int n = Array.IndexOf(indices, opt.Index);
										if (n >= 0) QuickBars.Apply(bars[n], toggles[n].CurrentValue);
								}
								// 次のループはファイルに現在の表示を問い合わせる
								file = QuickBars.File(false);
						}
						return Result.Success;
				}

				static string T(string ja, string en) => Lang.T(ja, en);
		}
}
