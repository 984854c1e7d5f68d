/*
 * Holds a fixed catalog of command names arranged as groups, optional tiers inside a group, and
 * entries; each entry carries a name, a short label and a one-line description in two languages.
 * Groups built with Tiers get their flat Entries list computed lazily from those tiers, while
 * groups built with Entries alone have no tier level. Find and GroupOf share one name-keyed
 * dictionary that the first Find call builds from every group's Entries, and GroupOf goes through
 * Find so that dictionary exists before it reads it. Once built, the dictionary does not see later
 * edits to Groups or their arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvitix.Tools.Rhino
{
    // The command index: the built-in commands grouped by kind of job, each with a tooltip-length line.
    public static class QuickCatalog
    {
        /// <summary>
        /// One command. Name is the key that Find, GroupOf and Group.TierOf match with ordinal,
        /// case-sensitive string equality. Ja is its short label, and LineJa and LineEn are its
        /// one-line description in each language.
        /// </summary>
        public sealed class Entry { public string Name, Ja, LineJa, LineEn; }

        // A group may hold an intermediate level: tiers (job clusters inside a group) each carry entries;
        // Entries is the flat view of all tiers, kept for callers that only need the list.
        public sealed class Tier
        {
            /// <summary>
            /// Tier labels in the two languages, paired like Group.Ja and Group.En; a tier has no
            /// Key.
            /// </summary>
            public string Ja, En;
            /// <summary>
            /// Must not be null for any tier of a group whose Tiers is set, because both the
            /// Entries getter and TierOf enumerate it directly.
            /// </summary>
            public Entry[] Entries;
        }

        /// <summary>
        /// A top-level section, built either with Tiers, letting Entries flatten them on demand, or
        /// with Entries alone; no group in the catalog sets both.
        /// </summary>
        public sealed class Group
        {
            public string Ja, En;
            /// <summary>
            /// Optional longer heading. Six of the ten groups set it (Move, Random, Form, View,
            /// Mark, Measure) and the rest leave it null, so readers must allow for null.
            /// </summary>
            public string Key;
            public Tier[] Tiers;             // null when the group has no tier level
            /// <summary>
            /// Backing field for Entries; null means not yet computed, so the next read rebuilds it
            /// from Tiers.
            /// </summary>
            Entry[] entries;
            /// <summary>
            /// Returns the cached array if one is set. Otherwise it flattens Tiers in tier order
            /// and caches the result, or caches an empty array when Tiers is null. For the Move
            /// group, the Place tier's 18 entries come first and the Fit tier's 8 follow, giving 26
            /// entries from Move to Spin. Because the result is cached, replacing Tiers after the
            /// first read is not reflected until Entries is set. Setting Entries to null makes the
            /// next read flatten again.
            /// </summary>
            public Entry[] Entries { get { return entries ?? (entries = Tiers == null ? new Entry[0] : Tiers.SelectMany(t => t.Entries).ToArray()); } set { entries = value; } }
            /// <summary>
            /// Returns the first tier whose entries include an exact Name match, or null when the
            /// group has no tiers or none matches. It reads Tiers, not Entries, so an array
            /// assigned to Entries by hand does not affect it. On the Form group, TierOf("Punch")
            /// gives the Cut tier; on the Random group, any name gives null.
            /// </summary>
            public Tier TierOf(string name) { return Tiers == null ? null : Tiers.FirstOrDefault(t => t.Entries.Any(e => e.Name == name)); }
        }

        /// <summary>
        /// Shorthand used inside the Groups initializer so each catalog line is one call; its
        /// arguments map in order to Name, Ja, LineJa and LineEn.
        /// </summary>
        static Entry E(string name, string ja, string lineJa, string lineEn) { return new Entry { Name = name, Ja = ja, LineJa = lineJa, LineEn = lineEn }; }

        /// <summary>
        /// Ten groups in a fixed order, and Find's index and each group's Entries follow that order
        /// and the order of tiers and entries inside it. Four groups (Move, Curves, Form, Measure)
        /// use tiers and the other six list entries directly. Entry names need to be unique across
        /// the whole array, since the index keeps one group per name.
        /// </summary>
        public static readonly Group[] Groups = new[]
        {
            new Group { Ja = "動かす", En = "Move",   Key = "Move & place", Tiers = new[]
            {
                new Tier { Ja = "置く", En = "Place", Entries = new[]
                {
                    E("Move",  "移動", "クリック・軸方向・入れ替えで動かす", "move by click, along an axis, or swap"),
                    E("MoveX", "X 移動", "1つの軸に沿って数値で動かす", "move a typed distance along one axis"),
                    E("MoveY", "Y 移動", "1つの軸に沿って数値で動かす", "move a typed distance along one axis"),
                    E("MoveZ", "Z 移動", "1つの軸に沿って数値で動かす", "move a typed distance along one axis"),
                    E("MoveTap",     "1クリック移動", "1クリックでその点へ置く",             "one click puts it at that point"),
                    E("MoveToClick", "2クリック移動", "クリックからクリックへ動かす",         "move from a click to a click"),
                    E("Swap", "位置交換", "2つの位置を入れ替える", "two objects trade places"),
                    E("Far",  "遠くへ退避", "遠くへ飛ばす、もう一度で元の位置へ戻す", "send objects far away; run again to bring them back"),
                    E("CopyToPoints", "点へコピー", "点の数だけコピーして下端を各点に合わせる", "one copy per point, its bottom centre on the point"),
                    E("Clone", "その場複製", "同じ位置に N 個コピーする", "copy in place N times"),
                    E("Gather", "寄せる・散らす", "中心か点へ指定 % だけ引き寄せる、または押し広げる (分解図)", "pull objects toward their center or a point, or push them out (exploded view)"),
                    E("Stack", "積む",         "バウンディングボックスで上へ積み重ねる",         "pile objects one on another"),
                    E("Home", "原点へ", "底中心・中心・角を 0,0,0 へ移す", "move so the box base / center / corner lands on 0,0,0"),
                    E("Pin",  "ピン", "名前つきのピンを立て、一覧から画面を飛ばす", "named pins; fly the view back to one"),
                    E("CenterPoint", "点を打つ", "選択の中心・底・基点に点を置く", "point at the center / bottom / base"),
                    E("Plop", "クリック貼付", "クリップボードをクリック位置に貼る", "paste the clipboard at clicked points"),
                    E("Hang", "吊る", "上にあるオブジェクトに当たるまで持ち上げる", "lift objects until their top meets what is above"),
                    E("Cascade", "連鎖コピー", "移動・回転・縮小がコピーごとに重なっていく配列", "copies whose move, turn and scale compound each time"),
                }},
                new Tier { Ja = "合わせる", En = "Fit", Entries = new[]
                {
                    E("Lift",  "高さ合わせ", "上端・下端をレベルに合わせる", "snaps the top/bottom onto a level"),
                    E("LiftV", "クリックしたポイントの高さへ", "クリックした点の高さに揃える", "level to the height of a clicked point"),
                    E("Drop",  "地形へ落とす", "下にある地形へ落とす", "drop onto the terrain below"),
                    E("Root",  "面に沿わせる", "下の面の法線に傾ける（向きは保つ）", "tilt objects to the normal of a base"),
                    E("Cling", "吸着",         "基点を対象の最寄り点へ移す", "move each base onto the closest target point"),
                    E("FaceTo", "向ける", "Z 軸まわりに回して点の方を向かせる", "turn about Z so the front faces a point"),
                    E("Topple", "寝かせる", "クリックした面を下にして地面に寝かせる", "lay an object down on the clicked face"),
                    E("Spin", "回転", "各オブジェクトを自分の軸で同じ角度回す", "turn each object by the same angle"),
                }},
            }},

            new Group { Ja = "ランダム", En = "Random", Key = "Scatter & random", Entries = new[]
            {
                E("Shuffle", "入れ替え", "位置をランダムに入れ替える", "shuffle positions, none stays in place"),
                E("Sprinkle", "ばらまく", "閉曲線・面の中にばらまく", "scatter inside closed curves / on surfaces"),
                E("RandomSpin",  "ランダム回転", "シード付きの乱数角度で回す",             "turn each by a seeded random angle"),
                E("RandomScale", "ランダム拡縮", "シード付きの乱数倍率で拡縮する",         "scale each by a seeded random factor"),
                E("RandomOffset", "ランダム移動", "軸の方向に乱数量だけずらす", "move each along an axis by a random amount"),
                E("Sift", "間引く", "ノイズ値の高いものだけ残す", "keep the Keep % with the highest noise"),
                E("Dye", "色を振る", "オブジェクトの表示色をパレットからランダムに", "random object colours from a palette"),
            }},

            new Group { Ja = "選ぶ", En = "Select", Entries = new[]
            {
                E("SelSameName",   "同名選択", "同じ名前のオブジェクトを選ぶ",             "select objects named like the picked ones"),
                E("SelLength",     "同長選択", "同じ長さの曲線を選ぶ",                     "select curves as long as the picked ones"),
                E("SelPrintColor", "同印刷色選択", "同じ印刷色のものを選ぶ",               "select by the same print colour"),
                E("SelFaceSides",  "辺数で選択", "辺の数で面を選ぶ",                       "select faces by edge count"),
                E("SelInvertOnLayer", "レイヤ内反転", "選んだレイヤの中だけ選択を反転",     "invert the selection within those layers"),
                E("SelInView",     "画面内だけ", "画面に映っていないものを外す",           "deselect what the view does not show"),
                E("SelDoubles", "重複点選択", "重なった制御点を見つける", "find stacked neighbouring control points"),
                E("SelNear", "近く選択", "基準から距離以内のものを選ぶ", "select objects within a distance"),
                E("SelSimilar", "類似選択", "選んだものと似たものを全部選ぶ", "select everything similar to the picked objects"),
                E("Clump", "近いオブジェクトをグループ", "近いもの同士をまとめてグループにする", "group objects that lie near each other"),
            }},

            new Group { Ja = "レイヤ", En = "Layers", Entries = new[]
            {
                E("LayerNew",   "新規レイヤ", "名前を打って即作成", "type a name, Enter creates the layer"),
                E("LayerStep",  "レイヤ送り", "カレントレイヤを次・前へ", "step the current layer next / prev"),
                E("LayerSolo",  "レイヤ単独表示", "選んだオブジェクトのレイヤだけ表示（Enterで戻す）", "show only the picked objects' layers (Enter brings the rest back)"),
                E("LayerRename", "レイヤ名変更", "置換・接頭辞・接尾辞で一括改名",        "find / replace, prefix / suffix on layer names"),
                E("LayerSort",  "レイヤ並べ替え",  "自然順で並べ替える",                   "natural sort of layers"),
                E("LayerWrap",  "ブロック化", "1つずつブロックにしてレイヤへ", "wrap each object into its own block"),
                E("LayerMerge", "レイヤ統合", "選んだオブジェクトのレイヤを1つにまとめる", "merge the picked objects' layers into one"),
                E("LayerPurge", "空レイヤ削除", "空のレイヤを消す", "delete empty layers"),
                E("ChangeNestedBlockLayer", "ブロック中身のレイヤ", "ブロックの中身を1つのレイヤへ", "put what is inside blocks on one layer"),
                E("LayerDivider", "区切りレイヤ", "罫線風の空レイヤを作る", "empty locked divider layer from a pattern"),
                E("RandomLayerColors", "レイヤ色ランダム", "レイヤ色をパレットからランダムに", "random layer colours from a palette"),
                E("ExtractLayer", "レイヤ抽出", "<親>::<元レイヤ> へ移す",              "move objects to <parent>::<their layer>"),
                E("LayerExport", "レイヤ書き出し", "レイヤごと、またはオブジェクトごとにファイルへ書き出す", "export layers, or each object, to files"),
            }},

            new Group { Ja = "線", En = "Curves", Tiers = new[]
            {
                new Tier { Ja = "描く", En = "Draw", Entries = new[]
                {
                    E("Thread",  "点をつなぐ", "点を最短に近い1本の線でつなぐ",             "points into one short polyline"),
                    E("Ripple",  "連続オフセット", "間隔をあけて何本もオフセット",           "count offsets spacing apart"),
                    E("Ladder",  "はしご", "2 本の曲線の間に横木の線を等間隔に掛ける", "rungs evenly between two curves"),
                    E("Transect", "レール断面", "レールに直交する断面線を等間隔に取る", "sections square to a rail at even spacing"),
                    E("Plot", "グラフ", "式 y = f(x) のグラフを曲線で描く", "draw the graph of y = f(x)"),
                    E("Flare",   "太らせる", "長さに沿って幅が増すオフセット",             "offset growing along the curve"),
                    E("Link",    "近傍を結ぶ", "各点から近い N 点へ線を引く",             "lines from each point to its nearest others"),
                    E("Blob",    "溶かす", "点と円を溶け合った輪郭にする",                 "points and circles melted into outlines"),
                    E("Hull",    "外形", "平面での凸包の輪郭を描く",                       "convex outline in plan"),
                    E("Spine", "中心線", "閉曲線の中心線（中立軸）を描く", "medial axis of closed planar curves"),
                    E("Weave", "織る", "縦横の線を上下に編み込む", "warp and weft woven over / under"),
                    E("Reach", "最寄りへ線", "中心から対象の最寄り点へ直線を引く", "line from each center to the closest target point"),
                    E("String", "曲線に並べる", "選んだオブジェクトを曲線に沿って等間隔に並べ直す", "move objects evenly along a curve"),
                    E("Inscribe", "文字を沿わせる", "文字を崩さずカーブに沿って並べる", "rigid text set along a curve"),
                    E("Trace", "画像を線に", "画像の明暗の境を閉じたポリラインにする", "trace an image into closed polylines"),
                    E("Pixel", "網点", "画像を大きさの違う点 (網点) にする", "an image as a halftone of dots"),
                }},
                new Tier { Ja = "整える", En = "Refine", Entries = new[]
                {
                    E("Slice", "線で切る", "平面に線を引いて真下のオブジェクトを切る", "draw a line, cut the object under it"),
                    E("Grow", "延長", "開いた曲線を一定長さ伸ばす、または全長をその長さに揃える", "lengthen open curves by one length, or make each that long"),
                    E("Chop", "等分に切る", "曲線を N 等分か一定長さごとに切り分ける", "cut curves into N equal pieces or pieces of one length"),
                    E("Round", "座標丸め", "座標を刻み幅に丸める（DWG掃除）",            "round every coordinate to a step (DWG clean-up)"),
                    E("Knit",  "端点をつなぐ", "近い端点を寄せて（または線で橋渡しして）結合し、少し離れた隙間は一瞬△で知らせる", "snap near endpoints (or bridge them with lines) and join, flash the bigger gaps"),
                    E("Erase", "消しゴム", "なぞった所の曲線を消す", "rub curves out by dragging"),
                    E("Scrub", "図面掃除", "取り込んだ図面のゴミを一掃", "clean an imported drawing in one pass"),
                    E("Overkill", "重なり掃除", "重なった線・円弧を一本にまとめ、重複とゼロ長を消す", "merge overlapping lines and arcs, drop duplicates"),
                }},
            }},

            new Group { Ja = "変形", En = "Deform", Entries = new[]
            {
                E("Bow",   "円弧化", "線を指定半径の円弧にする",                     "turn lines into arcs of a set radius"),
                E("Press", "平らにする", "曲線をその高さで平面に押す",                 "flatten each curve at its own height"),
                E("Slope", "勾配", "2つの高さの間を一定勾配に",                         "uniform slope between two levels"),
                E("Grade", "勾配線", "曲線に % の勾配をつける",                         "grade curves by %"),
                E("Fold",  "折る", "2点の線で片側を角度だけ折り曲げる",               "fold objects along a 2-point line"),
                E("Fit",   "寸法合わせ", "X・Y・Z・XYZ のどれかを指定の寸法に伸縮する (XYZ はどんな箱も立方体に)", "stretch X, Y, Z or all three to a typed size (XYZ makes any box a cube)"),
                E("Wave",  "波打たせる", "サイン波で形を揺らす",                       "sine wave displacement in place"),
                E("Puff",  "膨らませる", "閉曲線に膜を張って膨らませる",               "soap film over closed curves, inflated"),
                E("Relief","起伏", "面をメッシュ化し法線方向に高さをつける",           "mesh, then push vertices along the normal by height"),
                E("Outward", "法線をそろえる", "面の法線を中心から外向き / 内向き / 上向きにそろえる", "turn normals away from a center, toward it, or up"),
            }},

            new Group { Ja = "形", En = "Form", Key = "Surfaces & form", Tiers = new[]
            {
                new Tier { Ja = "つくる", En = "Make", Entries = new[]
                {
                    E("Veil",  "張り直し", "継ぎはぎの地形を1枚の面に張り直す",     "re-skin patchwork ground as one surface"),
                    E("Seam",  "交線", "トリム前の面同士で交線を取る",                   "intersect surfaces as if untrimmed"),
                    E("Tile",  "タイル", "部品を面の U×V の升に写して並べる",           "map a module onto each U x V cell of a surface"),
                    E("Pair",  "対称", "半分をミラーしてつなぐ",                         "mirror a half and join it"),
                    E("Twin", "同形ブロック化", "同じ形をまとめて1ブロックに", "objects of the same shape become one block"),
                    E("Reskin","NURBS化", "メッシュを四角に張り直してきれいな NURBS に", "mesh to clean NURBS via quad remesh and SubD"),
                    E("Strip", "面を分割", "面を U×V に切り分ける、または U×V のアイソカーブを描く", "cut a surface into U x V pieces, or draw U x V isocurves"),
                    E("Bristle", "法線の毛", "面の U×V の升ごとに法線の線を立てる", "normal lines on a U x V grid over surfaces"),
                    E("Bar",   "角材", "多数の曲線に沿って四角断面の角材を一度に掃引", "rectangular bars swept along many curves at once"),
                    E("Rib", "格子組み", "差し込み式の板（ワッフル）にする", "slotted interlocking plates (waffle)"),
                    E("Pack", "板取り", "平らな部材を板に詰めて並べる", "nest flat parts on a sheet"),
                    E("Finger", "組み継ぎ", "板どうしの角を指継ぎ (ほぞ組み) にする", "finger joints between flat panels"),
                    E("Voxel", "キューブ化", "閉じた立体を同じ大きさのキューブで組み直す", "rebuild closed bodies from equal cubes"),
                    E("Solidify", "ソリッド化", "開いたポリサーフェスの裸エッジを閉じてソリッドにする", "force open polysurfaces closed into solids"),
                    E("Facet", "ローポリ", "多面体のカクカクにする", "smooth to flat-faceted low-poly"),
                }},
                new Tier { Ja = "削る", En = "Cut", Entries = new[]
                {
                    E("Cast",  "型", "型取り：選んだソリッドを包む箱を作り、その形をくり抜く。上下二つ割りも可。元は残る", "Mould: a block round the picked solids with their shape carved out, optionally split in two; the solids stay"),
                    E("Void",  "隙間", "立体の間の空間を立体にする",                     "the empty space between solids"),
                    E("Hollow", "中空", "壁厚を残してくり抜く",                           "empty solids to a wall thickness"),
                    E("Punch", "穴あけ", "クリックで丸穴をあける",                        "click round holes onto solids"),
                    E("Chip",  "欠け", "辺をランダムに欠けさせる",                        "random chips out of solid edges"),
                    E("Shave", "削る", "高さか面で切って片側を消す",                      "cut at a height or by a surface"),
                    E("Shatter", "割る", "ランダムな平面で破片に割る",                    "break solids into random shards"),
                }},
            }},

            new Group { Ja = "見る", En = "View", Key = "View & drawing", Entries = new[]
            {
                E("Focus", "集中", "選んだオブジェクト以外を薄く灰色にして固定", "everything else locked, faded and grey"),
                E("Fade", "色グラデ", "高さ等の値で始点色→終点色に塗る", "object colour from Start to End by a field (Z ...)"),
                E("Draft", "図面化", "3D から 2D の線図を描く", "2D drawing of the 3D"),
                E("Shadow", "影", "地面に落ちる影の輪郭を描く", "shadow outline on the ground"),
                E("Sight", "視界", "点から見える範囲を描く", "visible region from a point"),
                E("Walk",         "歩く", "人の目の高さでモデルの中を歩く・飛ぶ",         "walk or fly through the model at eye height"),
                E("QuickToolbar", "ツールバー選択", "出すツールバーをチェックで選ぶ",     "tick which toolbars show"),
            }},

            new Group { Ja = "描き込む", En = "Mark", Key = "Markup", Entries = new[]
            {
                E("MarkFrame",  "枠で囲む", "選んだオブジェクトを枠・角かぎで囲む",           "frame around objects: Box / Ring / Corner"),
                E("MarkCloud",  "雲マーク", "オブジェクトの周りや描いた輪郭に雲マーク",       "revision cloud around objects or a drawn outline"),
                E("MarkArrow", "矢印", "始点→先端のクリックで矢印", "arrow from tail to head, or along a curve"),
                E("MarkAxis", "通り芯", "曲線を赤い一点鎖線の通り芯に", "axis / centre lines from curves"),
                E("MarkNorth", "方位記号", "クリックした所に方位記号", "north arrow at a click"),
                E("MarkSymbol", "記号", "●■◆▲★✚を点やオブジェクトに置く", "symbols at points or objects"),
                E("Legend", "凡例", "レイヤ色の凡例を置く", "layer legend at a click"),
                E("ScaleBar", "スケール", "スケールバー・定規を置く", "scale bar or ruler between two clicks"),
                E("Number", "連番", "接頭辞＋番号で名前をつける", "name objects Prefix + number in reading order"),
                E("Affix", "名前に足す", "名前・文字に接頭辞・接尾辞", "add a prefix / suffix to names or text"),
            }},

            new Group { Ja = "測る", En = "Measure", Key = "Measure & leave a dot", Tiers = new[]
            {
                new Tier { Ja = "置く", En = "Dots", Entries = new[]
                {
                    E("Level", "高さを残す", "クリックした点の高さをドットで残す", "click points, leave their height as a dot"),
                    E("LevelOn",  "高さをライブ表示", "オブジェクトに高さを貼り付け、動かすと追従", "live heights stuck to objects, following moves"),
                    E("LevelOff", "ライブ表示を終える", "LevelOn の表示を止める",             "end the LevelOn live display"),
                    E("LevelSettings", "Level 設定", "Level の設定を開く", "open the Level settings"),
                    E("DotBox", "外寸を残す", "幅×奥行×高さをドットで残す", "dot with the W x D x H of the box"),
                    E("DotLength", "長さを残す", "曲線の長さを中ほどにドットで残す", "curve length as a dot at its middle"),
                    E("DotDistance", "距離を残す", "2点・2オブジェクトの距離を中点にドットで残す", "distance between two points / objects as a dot"),
                    E("DotAngle", "角度を残す", "3点・2線の角度を頂点の脇にドットで残す", "angle from three clicks or two lines as a dot"),
                    E("DotArea", "面積を残す", "閉曲線・面・メッシュ・ハッチの面積を図心にドットで", "area as a dot at the area centroid"),
                    E("DotVolume", "体積を残す", "閉じた立体・メッシュの体積を重心にドットで", "volume of closed solids as a dot at the centroid"),
                }},
                new Tier { Ja = "調べる", En = "Check", Entries = new[]
                {
                    E("Cutlist", "部材表", "部材ごとの L×W×T と数を CSV に書き出す",      "parts list: L x W x T and count per part, to CSV"),
                    E("Snug",    "最小の箱", "オブジェクトごとに一番小さい向きの箱をつくる", "each object's tightest oriented box"),
                    E("Rank", "順位", "体積・面積などで順位をつける", "order objects by volume / area / length"),
                    E("Leak",    "すき間検出", "どこにも触れていない端点に印",             "dots on open ends that touch nothing"),
                    E("Probe",   "測点", "面上の点の高さ・勾配・法線",                     "Z / slope / normal at clicked points"),
                    E("Gap",     "最小すき間", "2組の間の最小距離",                         "minimum clearance between two sets"),
                    E("Weigh",   "重さ", "体積×密度で重さと重心",                          "mass and centroid from volume x density"),
                    E("Scan", "点検", "レイヤごとに不良・重複などを点検", "document check per layer"),
                    E("Kink", "折れ点", "接線が折れている所に印", "mark tangent breaks above an angle"),
                    E("Balance", "安定", "重心が足元に収まるか", "centre of mass vs support footprint"),
                }},
            }},
        };

        // Name → entry, built on first use.
        static Dictionary<string, Tuple<Group, Entry>> index;
        /// <summary>
        /// Returns the entry with exactly this name, or null if no group holds it. Matching is
        /// case-sensitive: "Punch" finds the entry in the Form group's Cut tier, while "punch"
        /// returns null. A null name makes the dictionary lookup throw ArgumentNullException.
        /// </summary>
        public static Entry Find(string name)
        {
            // The index is built once, on the first call, and never rebuilt, so groups or entries
            // changed afterwards are not picked up.
            if (index == null)
            {
                // The dictionary is filled into a local and published only when complete. If
                // building throws, for instance on an entry with a null Name, index stays null and
                // the next call tries again.
                var built = new Dictionary<string, Tuple<Group, Entry>>();
                // Reads each group through Entries, which also triggers the lazy flattening of
                // tiered groups. The indexer overwrites on a repeated name, so a name present in
                // two groups would map to the group visited last.
                foreach (var g in Groups)
                    foreach (var e in g.Entries)
                        built[e.Name] = Tuple.Create(g, e);
                index = built;
            }
            Tuple<Group, Entry> hit;
            // Only the Entry half of the stored pair is returned; GroupOf reads the Group half of
            // the same pair.
            return index.TryGetValue(name, out hit) ? hit.Item2 : null;
        }

        /// <summary>
        /// Returns the group that holds the named entry, or null when the name is unknown.
        /// GroupOf("Punch") returns the Form group, whose Key is "Surfaces &amp; form", and that
        /// group's TierOf("Punch") then gives the Cut tier.
        /// </summary>
        public static Group GroupOf(string name)
        {
            // Calling Find first ensures index has been built before it is read directly below,
            // and returns early for unknown names.
            if (Find(name) == null) return null;
            Tuple<Group, Entry> hit;
            // A second lookup is needed because Find hands back only the entry, not the pair that
            // also holds its group.
            return index.TryGetValue(name, out hit) ? hit.Item1 : null;
        }
    }
}
