using System;
using System.Collections;
using System.Text;
using System.IO;
using System.Linq;
using TORDAFEN.NET.LINQ;

namespace TORDAFEN.NET.Utils {
    /// <summary>
    /// MemoryStreamの拡張クラス。Bufferリソースを再利用出来るようにしたもの
    /// </summary>
    /// <remarks>
    /// エンディアン対応:
    /// 　AppendBe〜  ：　整数型をBigEndianにしてAppend
    /// 　AppendLe〜  ：　整数型をLittleEndianにしてAppend
    /// 　ReadBe〜    ：　BigEndianの整数型をRead
    /// 　ReadLe〜    ：　LittleEndianの整数型をRead
    /// Append/Chg/Read系は全てPositionを動かす
    /// ちなみに、Intはデフォルトがint32なので
    /// i.AppendBeShort したい時は AppendBeShort((short)i) とキャストしてください
    /// <pre>
    /// AppendBeInt(0x01020304) =>  0x01 0x02 0x03 0x04
    /// AppendLeInt(0x01020304) =>  0x04 0x03 0x02 0x01
    /// </pre>
    /// operator
    /// 　>>        : Posを動かす(正→後方にシフト/負→前方にシフト/0→先頭)
    /// </remarks>
    public class MemoryBuffer {


        // ===============================================================================
        //                                                                          Define
        //                                                                         ========
        private const byte BYTE_0 = 0;

        // ===============================================================================
        //                                                             Attribute - Definition
        //                                                                         ========

        /// <summary>
        /// .NET提供のバイナリバッファ
        /// </summary>
        private MemoryStream ms;








        // ===============================================================================
        //                                                               Constructor/Clear
        //                                                                         ========

        /// <summary>
        /// デフォルトサイズ(256byte)で初期化
        /// </summary>
        public MemoryBuffer() : this(256) { }

        /// <summary>
        /// Capacity used by both the constructors and Reset. It only sizes the first allocation,
        /// and the stream still grows past it.
        /// </summary>
        private int size = 256;

        /// <summary>
        /// 指定したバッファサイズでMemoryStreamをインスタンス化する
        /// </summary>
        /// <param name="bufSize"></param>
        public MemoryBuffer(int bufSize) {
            size = bufSize;
            // bufSize sets capacity only, so Length and Position both start at 0. A negative
            // bufSize makes the MemoryStream constructor throw ArgumentOutOfRangeException.
            ms = new MemoryStream(bufSize);
        }

        /// <summary>
        /// バイト配列からMemoryBufferを作成する
        /// </summary>
        /// <param name="bs"></param>
        public MemoryBuffer(byte[] bs) :this(bs.Length){
            Append(bs);
            // Append leaves Position after the copied bytes. Rewinding makes the new buffer read
            // from its first byte.
            PosChange(0);
        }

        /// <summary>
        /// 本クラスが内包するMemoryStreamを返す。
        /// </summary>
        internal MemoryStream MemStream {
            // This is the live stream. After Reset, a reference taken here still points at the
            // closed old stream.
            get { return ms; }
        }


        /// <summary>
        /// MemoryStreamを破棄し、内包するMemoryStreamを初期化する。
        /// バッファを再利用するために使用する。
        /// </summary>
        public void Reset() {
            // Closing and replacing the stream drops the contents, Length and Position together.
            // The new stream gets the capacity given at construction.
            ms.Close();
            ms = new MemoryStream(size);
        }


        // ===============================================================================
        //                                                                          Append
        //                                                                         ========
        /// <summary>
        /// バイト配列をAppendする
        /// </summary>
        /// <param name="bs"></param>
        public void Append(params byte[] bs) {
            if(bs.empty()) return;
            // Appends write at the current Position, not necessarily at the end. After PosChange
            // or a read they overwrite existing bytes, and they grow the buffer only when writing
            // past Length.
            this.Append(bs, 0);
        }

        /// <summary>
        /// 位置を移動させる。
        /// </summary>
        /// <param name="pos"></param>
        public void PosChange(int pos) {
            // MemoryStream accepts a position beyond Length, and the next write zero-fills the
            // gap. A negative position throws ArgumentOutOfRangeException.
            ms.Position = pos;
        }

        /// <summary>
        /// ポジション位置を変更する
        /// </summary>
        /// <param name="i">Posからのシフト量</param>
        public void PosShift(int i)
        {
            // Shifting below 0 throws ArgumentOutOfRangeException, and Position keeps its old
            // value.
            ms.Position += i;
        }


        /// <summary>
        /// ポジション位置を先頭に変更する
        /// </summary>
        [Obsolete("Use PosBegin")]
        public int ResetSeek() {
            return this.PosBegin();

        }

        /// <summary>
        /// ポジション位置を先頭に変更する
        /// </summary>
        public int PosBegin() {
            return (int)ms.Seek(0, SeekOrigin.Begin);
        }


        /// <summary>
        /// ポジション位置を最後に変更する
        /// </summary>
        public int PosEnd() {
            // Returns Length. Call this before appending to write after the last byte instead of
            // over existing data.
            return (int)ms.Seek(0, SeekOrigin.End);
        }


        /// <summary>
        /// 指定した位置から指定した長さのバイト配列を返す
        /// なお、呼び出し後はPositionを元に戻す
        /// </summary>
        /// <param name="from">開始位置</param>
        /// <param name="size">長さ</param>
        /// <returns></returns>
        public byte[] PeekBytes(int from, int size ) {
            // The finally block restores the caller's Position even when the read fails. The
            // parameter size hides the field of the same name here.
            int org = this.Pos;
            try {
                this.PosChange(from);
                return this.ReadBytes(size);
            } finally {
                this.PosChange(org);
            }
        }


        /// <summary>
        /// 1バイト分の整数を末尾に追加
        /// </summary>
        /// <param name="i"></param>
        public void Append(int i) {
            // Convert.ToByte also rejects values outside 0..255 with OverflowException, so the
            // value is never silently truncated.
            Assert.IsTrue( FwNumber.FwBtw( i, 0, 255), "Append range 0~255");
            byte b = Convert.ToByte(i);
            Append(new byte[] { b });
        }

        /// <summary>
        /// バイトストリームを指定バイトで埋める
        /// </summary>
        /// <param name="length"></param>
        public void Fill(int length, byte b = BYTE_0 ) {
            // Writes at the current Position one byte at a time. A length of 0 writes nothing.
            Assert.IsTrue(length>=0, "MemoryBuffer Fill length invalid,{0}", length );
            for (int i = 0; i < length; i++) {
                ms.WriteByte(b);
            }
        }



        // ===============================================================================
        //                                                                          Insert
        //                                                                         ========

        /// <summary>
        /// 引数のMemoryBuffer の内容を追加する
        /// </summary>
        /// <param name="from"></param>
        public void Append(MemoryBuffer from) {
            // WriteTo copies the whole source regardless of its Position and leaves that Position
            // unchanged. The bytes land at this buffer's Position.
            from.ms.WriteTo(ms);
        }

        /// <summary>
        /// バイト配列の offset の位置以降を後ろにAppendする
        /// </summary>
        /// <param name="bs">バイト配列</param>
        /// <param name="offset">配列の先頭から何バイト目以降を追加するか</param>
        public void Append(byte[] bs, int offset) {
            // An offset greater than bs.Length gives a negative size, which the next overload
            // rejects.
            this.Append(bs, offset, bs.Length - offset);
        }

        /// <summary>
        /// バイト配列からofsetから size 分後ろに追加する。配列の長さが size に満たない場合は '00' で埋める。
        /// </summary>
        /// <param name="bs"></param>
        /// <param name="offset"></param>
        /// <param name="size"></param>
        public void Append(byte[] bs, int offset, int size) {
            Assert.IsTrue(size >= 0, "Append length is negative '{0}'", size);
            // Returns before any other check, so a size of 0 is accepted even with a null array.
            if (0 == size) return;

            Assert.IsTrue(offset <= bs.Length, "Must offset({0}) <= bs.Length({1})", offset, bs.Length);

            //配列の長さ - 指定された offset で 指定された size が満たない→後ろの部分を切りつめる
            int remainsBsLen = bs.Length - offset;
            // Exactly size bytes are always written. Example: bs of 2 bytes, offset 0, size 5
            // writes the 2 bytes and then 3 zero bytes.
            if (size > remainsBsLen) {
                ms.Write(bs, offset, remainsBsLen);
                Fill(size - remainsBsLen, 0); //満たない分はNULLで埋める
            } else {
                ms.Write(bs, offset, size);
            }

        }

        /// <summary>
        /// 現在位置から bs の offset 以降 length 分のバイトを書き換える
        /// Posは移動し。Buffer終端を超える場合は、サイズ拡張される
        /// </summary>
        /// <param name="bs">バイト配列</param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        public void Chg(byte[] bs, int offset, int length) {
            // Bytes past Length extend the buffer, and Position ends after the written range.
            ms.Write(bs, offset, length);
        }


        /// <summary>
        /// 現在位置の1バイトを書き換える。Posは移動する
        /// </summary>
        /// <param name="b"></param>
        public void Chg(byte b) {
            ms.WriteByte(b);
        }

        /// <summary>
        /// 指定したバイト配列から指定した長さで指定した位置から上書きする
        /// Position移動しない
        /// </summary>
        /// <param name="pos">上書き開始位置</param>
        /// <param name="bs">上書きバイト配列</param>
        public void Chg(int pos , byte[] bs) {
            int org = this.Pos;
            try {
                // Append writes at the moved Position, so this overwrites in place. A pos beyond
                // Length zero-fills the gap and extends the buffer.
                this.PosChange(pos);
                this.Append(bs); //Append -> PosChange
            } finally {
                this.PosChange(org);
            }
        }


        /// <summary>
        /// 指定したバイトの数値をLittleEndianで順に追加する
        /// </summary>
        /// <param name="ui"></param>
        /// <remarks>
        /// AppendLeInt( 0x01020304 )
        /// 0x04 0x03 0x02 0x01
        /// </remarks>
        public void AppendLeUint(uint ui) {
            // BitConverter emits host byte order. The Le methods are little-endian only where
            // BitConverter.IsLittleEndian is true, and the Be methods reverse that same order.
            this.Append(BitConverter.GetBytes(ui));
        }
        public MemoryBuffer AppendLeInt(int i) {
            this.Append(BitConverter.GetBytes(i));
            return this;
        }

        /// <summary>
        /// MemoryStream への WriteInt3 メソッド。上位バイトの桁を捨てて 3バイトで書き込む。
        /// 基本的にBMPファイルに使用する。
        /// </summary>
        /// <param name="i">指定した整数</param>
        public void AppendLeInt3(int i) {
            // Keeps the first 3 host-order bytes, i.e. the low 24 bits, and drops the high byte
            // unchecked: 0x01020304 gives 04 03 02.
            this.Append(BitConverter.GetBytes(i), 0, 3);
        }

        
        /// <summary>
        /// Short型を('16ビット符号付き整数型')追加する。(-32768～32767)
        /// AppendLeShort( 0x0102 )
        ///  0x02 0x01
        /// </summary>
        /// <param name="i"></param>
        public void AppendLeShort(int i) {
            bool b = FwNumber.FwBtw(i, Int16.MinValue, Int16.MaxValue);
            Assert.IsTrue( b, "Arg({0}) overflow {1}~{2}", i, Int16.MinValue, Int16.MaxValue);

            // The range check comes before the cast, so out-of-range values are caught instead of
            // wrapping.
            AppendLeShort((short)i );
        }
        public void AppendLeShort(short s) {
            Append(BitConverter.GetBytes(s));
        }

        /// <summary>
        /// Short型を('16ビット非符号付き整数型')追加する。(0～65535)
        /// AppendLeUshort( 0x0102 )
        ///  0x02 0x01
        /// </summary>
        /// <param name="i"></param>
        public void AppendLeUshort(int i)
        {
            bool b = FwNumber.FwBtw(i, (int)ushort.MinValue, (int)ushort.MaxValue);
            Assert.IsTrue(b, "Arg({0}) overflow 0~{1}", i, ushort.MaxValue);

            // Checked before the cast for the same reason: -1 would otherwise wrap to 0xFFFF.
            AppendLeUshort((ushort)i);
        }

        public void AppendLeUshort(ushort us)
        {
            Append(BitConverter.GetBytes(us));
        }


        
        /// <summary>
        /// 小数をLittleEndianで順に追加する
        /// </summary>
        /// <param name="f"></param>
        public void AppendLeFloat(float f) {
            Append(BitConverter.GetBytes(f));
        }
        internal void AppendLeDouble(double d) {
            Append(BitConverter.GetBytes(d));
        }
        internal void AppendLeLong(long l) {
            Append(BitConverter.GetBytes(l));
        }

        /// <summary>
        /// BigEndianで小数をAppend
        /// </summary>
        /// <param name="f"></param>
        public void AppendBeFloat(float f) {
            byte[] bs = BitConverter.GetBytes(f);
            // Reversing the IEEE 754 bytes gives the big-endian layout: 1.0f is written 3F 80 00
            // 00.
            Array.Reverse(bs);
            this.Append(bs);
        }
        public void AppendBeDouble(double d)
        {
            byte[] bs = BitConverter.GetBytes(d);
            Array.Reverse(bs);
            this.Append(bs);
        }


        /// <summary>
        /// バッファ末尾から ASCIIで文字列を追加する
        /// 漢字等々 複数バイト表現は 不可
        /// 生成バイト数が指定バイト{length}より大きい場合はそのままAppendされる
        /// また、'\0'のトリミングも行われない
        /// </summary>
        /// <param name="s">  {nullは不可}</param>
        public void AppendAscii(string s) {
            this.AppendAscii(s , Encoding.ASCII);
        } //end-of-method


        /// <summary>
        /// 指定したEncoding 末尾から文字列を追加する
        /// 漢字等々 複数バイト表現も可
        /// 生成バイト数が指定バイト{length}より大きい場合はそのままAppendされる
        /// また、'\0'のトリミングも行われない
        /// </summary>
        /// <param name="s">  {nullは不可}</param>
        public void AppendAscii(string s, Encoding encoding) {
            byte[] bs = CharsetUtils.Change(s , encoding);
            this.Append(bs);
        } //end-of-method




        /// <summary>
        /// バッファ末尾から ASCIIで文字列を追加する
        /// 漢字等々 複数バイト表現は 不可
        /// 生成バイト数が指定バイト{length}より大きい場合は切りつめ
        /// 生成バイト数が指定バイト{length}より小さい場合は スペース埋め  length-バイト 
        /// </summary>
        /// <param name="s">  {nullは不可}</param>
        public void AppendAscii(int length, string s) {
            this.AppendAscii(length , s , Encoding.ASCII );
        } //end-of-method


        /// <summary>
        /// 指定したEncoding バッファ末尾から文字列を追加する
        /// 漢字等々 複数バイト表現も可
        /// 生成バイト数が指定バイト{length}より大きい場合は切りつめ
        /// 生成バイト数が指定バイト{length}より小さい場合は スペース埋め  length-バイト
        /// </summary>
        /// <param name="s">  {nullは不可}</param>
        public void AppendAscii(int length, string s, Encoding encoding) {
            // A negative length throws OverflowException at this allocation. A length of 0
            // produces an empty field.
            byte[] dest = new byte[length];
            // Padding is laid down first; the copy overwrites only the first len bytes, so the
            // tail keeps it.
            BitUtils.ReplaceNullToSpace(dest);

            byte[] bs = CharsetUtils.Change( s , encoding );
            // Truncation counts bytes, so with a multibyte encoding a character can be cut at the
            // field end. With length 4, "ABCDEF" gives 41 42 43 44.
            int len = LinqEx.min(bs.Length, length);
            Array.Copy( bs, 0, dest , 0 , len );

            this.Append(dest);
        }

        /// <summary>
        /// 指定したコードページのバッファ末尾から文字列を追加する
        /// 漢字等々 複数バイト表現も可
        /// 生成バイト数が指定バイト{length}より大きい場合は切りつめ
        /// 生成バイト数が指定バイト{length}より小さい場合は スペース埋め  length-バイト
        /// </summary>
        /// <param name="s">  {nullは不可}</param>
        public void AppendAscii(int length, string s, int codepage) {
            // Encoding.GetEncoding throws for a code page the runtime does not provide.
            this.AppendAscii(length, s , Encoding.GetEncoding(codepage));
        }


        /// <summary>
        /// バッファ末尾から ASCIIで文字列を追加する
        /// 漢字等々 複数バイト表現は 不可
        /// 生成バイト数が指定バイト{length}より大きい場合は切りつめ
        /// 生成バイト数が指定バイト{length}より小さい場合は '\0'埋め  length-バイト 
        /// </summary>
        /// <param name="s">  {nullは不可}</param>
        public void AppendAscii0x00(int length, string s) {
            this.AppendAscii0x00(length , s , Encoding.ASCII );
        } //end-of-method

        /// <summary>
        /// 指定したEncoding バッファ末尾から文字列を追加する
        /// 漢字等々 複数バイト表現も可
        /// 生成バイト数が指定バイト{length}より大きい場合は切りつめ
        /// 生成バイト数が指定バイト{length}より小さい場合は '\0'埋め  length-バイト
        /// </summary>
        /// <param name="s">  {nullは不可}</param>
        public void AppendAscii0x00(int length, string s, Encoding encoding) {
            // A new array is all zeros, so bytes after the text stay 0x00: length 5 with "AB"
            // gives 41 42 00 00 00.
            byte[] dest = new byte[length];
            byte[] bs = CharsetUtils.Change(s, encoding);
            int len = LinqEx.min(bs.Length, length);
            Array.Copy(bs, 0, dest, 0, len);
            this.Append(dest);
        }





        /// <summary>
        /// 指定した short の数値をBigEndian順にバッファ末尾から追加する
        /// AppendBeShort 0x0102
        /// 0x01 0x02 
        /// </summary>
        /// <param name="i"></param>
        public void AppendBeShort(int i) {
            // The cast keeps the low 16 bits without a range check: 70000 (0x11170) is written 11
            // 70.
            this.AppendBeShort((short)i);
        }

        /// <summary>
        /// 指定した ushort の数値をBigEndian順にバッファ末尾から追加する
        /// AppendBeUshort 0x0102
        /// 0x01 0x02 
        /// </summary>
        /// <param name="i"></param>
        public void AppendBeUshort(int i)
        {
            // Wraps the same way: -1 becomes 0xFFFF and is written FF FF.
            ushort t =(ushort) i;
            byte[] bs = BitConverter.GetBytes(t);
            Array.Reverse(bs);
            this.Append(bs);
        }

        /// <summary>
        /// 指定した short の数値をBigEndian順にバッファ末尾から追加する
        /// AppendBeShort 0x0102
        /// 0x01 0x02 
        /// </summary>
        /// <param name="s"></param>
        public void AppendBeShort(short s) {
            byte[] bs = BitConverter.GetBytes(s);
            Array.Reverse(bs);
            this.Append(bs);
        }

        /// <summary>
        /// 指定したintをBigEndian順にバッファ末尾から追加する
        /// </summary>
        /// <param name="i"></param>
        public MemoryBuffer AppendBeInt(int i) {
            byte[] bs = BitConverter.GetBytes(i);
            Array.Reverse(bs);
            this.Append(bs);
            return this;
        }

        /// <summary>
        /// MemoryStream への WriteInt3 メソッド。上位バイトの桁を捨てて 3バイトで書き込む。
        /// 基本的にBMPファイルに使用する。
        /// </summary>
        /// <param name="i">指定した整数</param>
        public void AppendBeInt3(int i)
        {
            byte[] bs = BitConverter.GetBytes(i);
            Array.Reverse(bs);
            // After reversing, index 0 holds the high byte. Skipping it writes the low 24 bits:
            // 0x01020304 gives 02 03 04.
            this.Append(bs, 1, 3);
        }

        /// <summary>
        /// 指定したuintをBigEndian順にバッファ末尾から追加する
        /// </summary>
        /// <param name="ui"></param>
        public void AppendBeUint(uint ui) {
            byte[] bs = BitConverter.GetBytes(ui);
            Array.Reverse(bs);
            this.Append(bs);
        }
        public void AppendBeUint(long l) {
            // The cast keeps the low 32 bits: -1 is written FF FF FF FF, and 0x100000001 is
            // written 00 00 00 01.
            AppendBeUint((uint)l);
        }
        public void AppendBeLong(long l) {
            byte[] bs = BitConverter.GetBytes(l);
            Array.Reverse(bs);
            this.Append(bs);
        }



        // ===============================================================================
        //                                                                        Accessor
        //                                                                         ========

        /// <summary>
        /// バイト配列
        /// </summary>
        public byte[] ToBytes {
            // ToArray copies everything from 0 to Length regardless of Position. Each access
            // allocates a new array, including each ToAscii and ToHex.
            get { return ms.ToArray(); }
        }

        /// <summary>
        /// 文字列で取得
        /// </summary>
        public string ToAscii {
            get { return CharsetUtils.Change( this.ToBytes );}
        }

        /// <summary>
        /// 16進表記で取得
        /// </summary>
        public string ToHex {
            get { return HexaUtils.ToString(this.ToBytes);}
        }

        /// <summary>
        /// 16進表記で行数で改行を挿入し取得
        /// </summary>
        public string ToHexLine(int lineDigit) {
            return HexaUtils.ToString(this.ToBytes, lineDigit);
        }




        // ===============================================================================
        //                                                                            Read
        //                                                                         ========








        /// <summary>
        /// 指定した4バイトをLittleEndianで整数化して返す
        /// </summary>
        public int ReadLeInt() {
            byte[] bs = this.ReadBytes(4);
            return BitConverter.ToInt32(bs, 0);
        }

        /// <summary>
        /// 8バイトをLittleEndianで整数化して返す
        /// </summary>
        internal long ReadLeLong() {
            byte[] bs = this.ReadBytes(8);
            return BitConverter.ToInt64(bs, 0);
        }


        public int ReadLeInt3() {
            byte[] bs = this.ReadBytes(3);
            // The fourth byte stays 0, so the result is 0..0xFFFFFF and never negative: bytes 04
            // 03 02 give 0x020304.
            byte[] dest = new byte[4];
            Array.Copy(bs, dest, 3);
            return BitConverter.ToInt32(dest,0);
        }


        /// <summary>
        /// ビット配列を返す。バイト配列→ビットシーケンスへの変換用
        /// </summary>
        /// <param name="size">取得するバイト数</param>
        public BitArray ReadBitArray(int size) {
            byte[] bs = this.ReadBytes(size);
            // BitArray takes bit 0 of the first byte as index 0: byte 0x01 sets index 0, and byte
            // 0x80 sets index 7.
            var ba = new BitArray(bs);
            return ba;
        }


        /// <summary>
        /// 指定バイト数の文字列をAsciiとして返す
        /// </summary>
        public string ReadAscii(int size) {
            return this.ReadAscii(size, Encoding.ASCII);
        }
        public string ReadAscii(int size, Encoding encoding) {
            return this.ReadBytes(size ).stringOf(encoding);
        }
        public string ReadAscT(int size) {
            // Encoding.Default depends on platform and system settings. Trim removes whitespace
            // only, so 0x00 padding from AppendAscii0x00 remains.
            return this.ReadAscii(size , Encoding.Default).Trim();
        }


        /// <summary>
        /// BigEndianのメモリストリームから32bitの整数を読み出す。
        /// </summary>
        public int ReadBeInt() {
            byte[] bs = this.ReadBytes(4);
            Array.Reverse(bs); //BigEndianなので順番を入替
            return BitConverter.ToInt32(bs, 0);
        }


        /// <summary>
        /// BigEndianのメモリストリームから32bitの整数から下位24ビットを抜き出して読み出す
        /// </summary>
        public int ReadBeInt3() {
            byte[] bs = this.ReadBytes(3);
            Array.Reverse(bs); //BigEndianなので順番を入替
            byte[] dest = new byte[4];
            // Bytes 02 03 04, reversed into the low three slots, give 0x020304. There is no sign
            // extension, so the result is never negative.
            Array.Copy(bs,  dest, 3);
            return BitConverter.ToInt32(dest, 0);
        }

        /// <summary>
        /// BigEndianのメモリストリームから32bitの整数を読み出す。
        /// </summary>
        public uint ReadBeUint() {
            byte[] bs = this.ReadBytes(4);
            Array.Reverse(bs); //BigEndianなので順番を入替
            return (BitConverter.ToUInt32(bs, 0));
        }

        /// <summary>
        /// BigEndianのメモリストリームから32bitの小数を読み出す。
        /// </summary>
        public double ReadBeFloat() {
            byte[] bs = this.ReadBytes(4);
            Array.Reverse(bs); //BigEndianなので順番を入替
            // The float is widened to double without gaining precision, so 0.1f reads back as
            // 0.100000001490116..., not 0.1.
            return BitConverter.ToSingle(bs, 0);
        }

        /// <summary>
        /// BigEndianのメモリストリームから64bitの小数を読み出す。
        /// </summary>
        public double ReadBeDouble() {
            byte[] bs = this.ReadBytes(8);
            Array.Reverse(bs); //BigEndianなので順番を入替
            return BitConverter.ToDouble(bs, 0);
        }

        /// <summary>
        /// BigEndianのメモリストリームから64bit整数を読み出す。
        /// </summary>
        public long ReadBeLong() {
            byte[] bs = this.ReadBytes(8);
            Array.Reverse(bs); //BigEndianなので順番を入替
            return BitConverter.ToInt64(bs, 0);
        }


        /// <summary>
        /// BigEndianのメモリストリームから2Byte(Short型)を読み出し、整数として返す
        /// </summary>
        public int ReadBeUshort() {
            byte[] bs = this.ReadBytes(2);
            Array.Reverse(bs); //BigEndianなので順番を入替
            return BitConverter.ToUInt16(bs, 0);
        }



        /// <summary>
        /// BigEndianのメモリストリームから2Byte(Short型)を読み出し、整数として返す
        /// </summary>
        public int ReadBeShort() {
            byte[] bs = this.ReadBytes(2);
            Array.Reverse(bs); //BigEndianなので順番を入替
            // ToInt16 keeps the sign: bytes FF FF give -1, while ReadBeUshort gives 65535 for the
            // same bytes.
            return BitConverter.ToInt16(bs, 0);
        }

        /// <summary>
        /// LittleEndianのメモリストリームから2Byte(Short型)を読み出し、整数として返す
        /// </summary>
        public int ReadLeUshort() {
            byte[] bs = this.ReadBytes(2);
            return BitConverter.ToUInt16(bs, 0);
        }

        /// <summary>
        /// LittleEndianのメモリストリームから2Byte(Short型)を読み出し、整数として返す
        /// </summary>
        public int ReadLeShort() {
            byte[] bs = this.ReadBytes(2);
            return BitConverter.ToInt16(bs, 0);
        }



        /// <summary>
        /// LittleEndianのメモリストリームから 32bit単精度浮動小数点型(float)を読み出す
        /// </summary>
        public float ReadLeFloat() {
            byte[] bs = this.ReadBytes(4);
            return BitConverter.ToSingle(bs, 0);
        }

        /// <summary>
        /// LittleEndianのメモリストリームから 64bit倍精度浮動小数点型(double)を読み出す
        /// </summary>
        public double ReadLeDouble() {
            byte[] bs = this.ReadBytes(8);
            return BitConverter.ToDouble(bs, 0);
        }







        /// <summary>
        /// 1バイトを読み出し整数として返す (0～255)。
        /// </summary>
        public int Read1Byte() {
            // MemoryStream.ReadByte returns -1 past the end rather than throwing; that case is
            // asserted here.
            int r = ms.ReadByte();
            Assert.AreNotEqual(-1 , r, "EndOfMemoryBuffer");
            return r;
        }

        /// <summary>
        /// 1バイトを読み出しbyte型として返す。
        /// </summary>
        public virtual byte ReadByte() {
            return Convert.ToByte(this.Read1Byte());
        }

        /// <summary>
        /// 指定した分のバイト配列を返す。
        /// </summary>
        public virtual byte[] ReadBytes(int size) {

            //Size = 0 は、空の配列を返す
            if (size == 0) return new byte[0];


            // Zero is handled above, so only negative sizes reach this check.
            Assert.IsTrue(size > 0, "invalid size:{0}", size);

            //指定したサイズ最終ポジションがレングスを超える場合はエラーにする
            long length = ms.Length;
            // Checked before allocating, so an oversized request never allocates. Reading exactly
            // up to Length is allowed.
            long pos = ms.Position;
            long nextPos = pos + size;
            Assert.IsTrue(nextPos <= length, 
                "MemoryBuffer ReadBytes pos[{0}] + size[{1}] > Total[{2}]", pos, size, length);

            byte[] bs = new byte[size];
            int readSize = ms.Read(bs, 0, size);
            Assert.AreEqual(readSize , size , "ReadBytes error Expect size [{0}] Read size [{1}]" ,size , readSize );
            return bs;
        }

        /// <summary>
        /// 残りのバイト配列すべてを返す。
        /// </summary>
        public virtual byte[] ReadBytesRest() {
            // Pos equal to Length gives an empty array. A Pos set beyond Length gives a negative
            // size, which ReadBytes rejects.
            return this.ReadBytes(this.Length - this.Pos);
        }


        /// <summary>
        /// 現在ポジションを返す。
        /// </summary>
        public int Pos {
            get { return (int)ms.Position; }
        }

        /// <summary>
        /// バッファの全長を返す
        /// </summary>
        public int Length {
            get { return (int)ms.Length; }
        }





        // =========================================================================================
        //                                                                                        Op
        //                                                                                      ======

        /// <summary>
        /// キャパシティの初期化用
        /// </summary>
        /// <param name="capacity"></param>
        /// <returns></returns>
        /// <example>
        /// <code>
        /// MemoryBuffer mb = 1024;
        /// </code>
        /// </example>
        public static implicit operator MemoryBuffer(int capacity) {
            // An int can also convert implicitly wherever a MemoryBuffer is expected, creating a
            // new empty buffer with that capacity.
            return new MemoryBuffer( capacity );
        }


        public static implicit operator MemoryBuffer(byte[] bs) {
            // Gives a new buffer holding the bytes with Position 0. A null array fails in the
            // constructor.
            return new MemoryBuffer( bs );
        }

        public static MemoryBuffer operator>>(MemoryBuffer mb, int i){
            // 0 is not a no-op: mb >> 0 rewinds to the start, while mb >> 4 and mb >> -4 move
            // forward and back. The same instance is mutated and returned, so shifts chain.
            if (0 != i) {
                mb.PosShift(i);
            } else {
                mb.PosBegin();
            }
            return mb;
        }


    }

}
