using Xunit;

// 下载与上传管理器、设置都是单例, 测试依次运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]
