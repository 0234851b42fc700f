namespace YysHelper.WebHost;

/// <summary>
/// 提供给 HTTP API 控制器使用的任务工作台能力边界。
/// </summary>
public interface ITaskWorkbench
{
    /// <summary>获取当前运行配置中的完整任务列表。</summary>
    IReadOnlyList<WorkbenchTaskDetailDto> Tasks();

    /// <summary>获取当前内置任务库，并标注是否已加入或能否加入运行配置。</summary>
    IReadOnlyList<WorkbenchTaskLibraryDto> TaskLibrary();

    /// <summary>从内置任务库加入单个任务到运行配置。</summary>
    (bool Changed, string Message) AddTask(string id);

    /// <summary>从运行配置移除单个任务。</summary>
    (bool Changed, string Message) RemoveTask(string id);

    /// <summary>按 id 更新单个任务。</summary>
    (bool Changed, string Message) UpdateTask(string id, WorkbenchTaskUpdateDto update);

    /// <summary>按 ids 指定的顺序重新排列任务。</summary>
    (bool Changed, string Message) ReorderTasks(IReadOnlyList<string> ids);
}

/// <summary>隔离实例控制能力。</summary>
public interface IInstanceWorkbench
{
    /// <summary>启动指定 id 的实例。</summary>
    (bool Success, string Message) StartInstance(string id);
}

/// <summary>隔离进程内授权状态，避免控制器直接依赖授权运行时服务。</summary>
public interface ILicenseWorkbench
{
    /// <summary>读取当前机器授权状态、卡面和设备标识。</summary>
    LicenseStatusDto LicenseStatus();

    /// <summary>重新验证当前激活码并刷新授权状态。</summary>
    Task<(bool Success, string Message)> RefreshLicenseAsync();
}

/// <summary>隔离 /workbench/templates 需要的模板库存、截图与 OCR 采集能力。</summary>
public interface ITemplateWorkbench
{
    /// <summary>获取当前工作台会加载的模板库存。</summary>
    IReadOnlyList<WorkbenchTemplateDto> Templates();

    /// <summary>
    /// 按模板名读取模板库里的单张截图。
    /// </summary>
    /// <param name="name">模板名称；必须与模板库列出的名称完全一致，禁止用于绕过模板根目录读取任意文件。</param>
    /// <returns>找到模板时返回图片字节。</returns>
    byte[] TemplateImage(string name);

    /// <summary>截取当前画面。</summary>
    WorkbenchFrameDto CaptureFrame();

    /// <summary>按请求截取并保存模板。</summary>
    (bool Success, string Message) CaptureTemplate(WorkbenchCaptureRequestDto request);

    /// <summary>按模板名删除模板。</summary>
    (bool Success, string Message) DeleteTemplate(string name);

    /// <summary>读取当前 OCR 采集状态。</summary>
    WorkbenchOcrStatusDto OcrStatus();

    /// <summary>开始 OCR 采集。</summary>
    (bool Success, string Message) StartOcrCollect();

    /// <summary>停止 OCR 采集。</summary>
    (bool Success, string Message) StopOcrCollect();
}

/// <summary>隔离运行/暂停控制。</summary>
public interface IRunControlWorkbench
{
    /// <summary>请求当前任务暂停。</summary>
    (bool Success, string Message) Pause();

    /// <summary>请求继续运行。</summary>
    (bool Success, string Message) Resume();
}

/// <summary>隔离配置读取、运行时保存和 ADB 连接动作。</summary>
public interface ISettingsWorkbench
{
    /// <summary>读取当前生效的运行时设置。</summary>
    WorkbenchSettingsDto Settings();

    /// <summary>把工作台设置保存到当前运行实例配置。</summary>
    (bool Success, string Message) SaveSettings(WorkbenchSettingsDto settings);

    /// <summary>建立或刷新当前目标实例的 ADB 连接，并返回可展示给外部 UI 的结果。</summary>
    Task<(bool Success, string Message)> ConnectDeviceAsync();

    /// <summary>断开当前 ADB 连接，并返回可展示给外部 UI 的结果。</summary>
    Task<(bool Success, string Message)> DisconnectDeviceAsync();
}

/// <summary>提供 /workbench/flows 需要的流程图 API 能力。</summary>
public interface IFlowWorkbench
{
    /// <summary>读取流程图摘要列表。</summary>
    IReadOnlyList<WorkbenchFlowSummaryDto> Flows();
    /// <summary>读取指定 id 的完整流程图。</summary>
    WorkbenchFlowDetailDto Flow(string id);
    /// <summary>保存指定 id 的流程图。</summary>
    (bool Success, string Message) SaveFlow(string id, WorkbenchFlowSaveDto flow);
    /// <summary>删除指定 id 的流程图。</summary>
    (bool Success, string Message) DeleteFlow(string id);
    /// <summary>提供流程图画布编辑所需的元数据。</summary>
    WorkbenchFlowMetaDto FlowMeta();
    /// <summary>按 flowId 新建流程任务。</summary>
    (bool Success, string Message) AddFlowTask(string flowId);
}
