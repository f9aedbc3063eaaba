using System.Globalization;
using System.Reactive.Subjects;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// Teams in the document store; each save is published to the subscribers after it is stored.
/// </summary>
public class TeamDatabase : IObservable<TeamSaved>
{
    private const string Collection = "teams";

    private readonly DocumentDatabase _documentDatabase;
    private readonly ISubject<TeamSaved> _teamSaved = Subject.Synchronize(new Subject<TeamSaved>());

    public TeamDatabase(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
    }

    public Task<List<Team>> GetAllAsync(CancellationToken cancellationToken)
    {
        return _documentDatabase.GetAllAsync<Team>(Collection, cancellationToken);
    }

    /// <summary>
    /// A team with no id yet gets the next one.
    /// </summary>
    public async Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
    {
        if (team.Id == 0)
            team.Id = await _documentDatabase.NextIdAsync(Collection, cancellationToken).ConfigureAwait(false);

        await _documentDatabase.SaveAsync(Collection, team.Id.ToString(CultureInfo.InvariantCulture), team, cancellationToken).ConfigureAwait(false);
        _teamSaved.OnNext(new TeamSaved());
        return team;
    }

    public IDisposable Subscribe(IObserver<TeamSaved> observer)
    {
        return _teamSaved.Subscribe(observer);
    }
}
