// スタンドイン：MetaTrader 4/5 のマスターEA・スレーブEA（ホスト）の代わり。
// EA が作る名前付き共有メモリ（MT_Sync_<口座> / MT_SlaveStatus_<口座>_<magic>、1 MiB）を作り、
// ShmReader が読む形（先頭 4 バイトに本文のバイト数、続けて UTF-16LE の本文、末尾 <END>）で本文を書き続ける。
// Mono の名前付き共有メモリはプロセスの中でしか見えないので、テストのプロセスの中で動かす。
using System;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

namespace CopyTradeMonitor
{
    public class EaStandIn : IDisposable
    {
        readonly MemoryMappedFile _mmf;
        readonly MemoryMappedViewAccessor _view;
        readonly Timer _timer;
        readonly object _sync = new object();

        /// <summary>本文を作る。引数は TimeLocal() 相当の秒。null の間は書かない</summary>
        public volatile Func<long, string> Text;
        /// <summary>立っている間は書き直さない（EA・MT4/5 が固まった）</summary>
        public volatile bool Frozen;

        public EaStandIn(string name)
        {
            _mmf = MemoryMappedFile.CreateNew(name, ShmReader.MapSize);
            _view = _mmf.CreateViewAccessor(0, ShmReader.MapSize);
            _timer = new Timer(delegate { if (!Frozen) Write(); }, null, 0, 200);
        }

        public static EaStandIn Master(string login) { return new EaStandIn(ShmDiscovery.MasterPrefix + login); }
        public static EaStandIn Slave(string login, string magic) { return new EaStandIn(ShmDiscovery.SlavePrefix + login + "_" + magic); }

        /// <summary>今の本文を書く（長さを 0 にしてから本文、最後に長さ）</summary>
        public void Write()
        {
            Func<long, string> text = Text;
            if (text == null) return;
            byte[] body = Encoding.Unicode.GetBytes(text(ShmReader.NowMqlLocal()));
            lock (_sync)
            {
                _view.Write(0, 0);
                _view.WriteArray(4, body, 0, body.Length);
                _view.Write(0, body.Length);
            }
        }

        /// <summary>EA・ターミナルが終わった：共有メモリを消す</summary>
        public void Dispose()
        {
            _timer.Dispose();
            lock (_sync) { _view.Dispose(); _mmf.Dispose(); }
        }
    }
}
