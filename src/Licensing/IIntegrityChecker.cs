namespace TorteFen.Licensing;

public interface IIntegrityChecker
{
    Task<IntegrityResult> CheckAsync(CancellationToken ct = default);
}
