using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jaltatec.Services
{
    /// <summary>
    /// يرفع البيانات غير المتزامنة للسحابة في الخلفية: بعد التشغيل بقليل ثم كل بضع دقائق،
    /// ولا تعمل دورتان معاً.
    /// </summary>
    public class BackgroundTaskManager
    {
        private static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

        private CancellationTokenSource _cts;

        public void Start()
        {
            if (_cts != null) return;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            Task.Run(() => RunAsync(token));
        }

        public void Stop()
        {
            _cts?.Cancel();
            _cts = null;
        }

        private static async Task RunAsync(CancellationToken token)
        {
            try
            {
                await Task.Delay(FirstDelay, token);
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        await new DataSyncService().SyncDataWithCloudAsync();
                    }
                    catch
                    {
                        // قاعدة البيانات أو الإعدادات غير جاهزة بعد (المعالج مفتوح مثلاً): نعيد المحاولة لاحقاً
                    }
                    await Task.Delay(Interval, token);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
